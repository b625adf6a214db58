/*
 * Reads the UsePriceDataAuthorization row from t_sys_system. Only the exact string "1" enables it,
 * so a missing row, "true" or " 1" all give false.
 */
using System.Linq;
using EVMETOR.ESHOP5.Domain.Admin.Contract;
using EVMETOR.ESHOP5.Infrastructure.Repositories;

namespace EVMETOR.ESHOP5.Domain.Admin.Implement
{
    /// <summary>
    /// 系统参数（t_sys_system）
    /// </summary>
    public class SysSettingService : ISysSettingService
    {
        public bool UsePriceDataAuthorization()
        {
            using (var db = new EshopRepository())
            {
                var value = db.t_sys_system.Where(s => s.sys_var_id == "UsePriceDataAuthorization").Select(s => s.sys_var_value).FirstOrDefault();
                return value == "1";
            }
        }
    }
}
