/*
 * Loads every data-right row for the operator, then groups them in memory by right_type into one
 * DTO per type that lists its type_value codes. An operator with no rows gets an empty list, and
 * right types that DataRightType does not define are still cast.
 */
using System.Collections.Generic;
using System.Linq;
using EVMETOR.ESHOP5.Domain.Admin.Contract;
using EVMETOR.ESHOP5.Infrastructure.Repositories;

namespace EVMETOR.ESHOP5.Domain.Admin.Implement
{
    /// <summary>
    /// 操作员授权（t_sys_oper_data_right）
    /// </summary>
    public class OperGrantService : IOperGrantService
    {
        public List<DataRightDTO> GetDataRights(string operId)
        {
            using (var db = new EshopRepository())
            {
                var rights = db.t_sys_oper_data_right.Where(r => r.oper_id == operId).ToList();
                return rights.GroupBy(r => r.right_type)
                    .Select(g => new DataRightDTO
                    {
                        dataRightType = (DataRightType)g.Key,
                        typeList = g.Select(r => r.type_value).ToList()
                    }).ToList();
            }
        }
    }
}
