/*
 * Declares a store app service that builds operator-grant and system-setting services and an empty
 * result on construction, and exposes no operations of its own.
 */
using EVMETOR.ESHOP5.Application.Core;
using System.Data.SqlClient;
using System.Net.Http.Headers;
using System.Net.Http;
using EVMETOR.ESHOP5.Domain.Admin.Contract;

namespace EVMETOR.ALBELIX.Application.Branch
{
    /// <summary>
    /// 门店App
    /// </summary>
    public class BranchAPIAppService : BaseAppService
    {
        private ISysSettingService _sysSet;
        private IOperGrantService _operGrant;
        IResult ir = new IResult();
        public BranchAPIAppService()
        {
            _operGrant = new EVMETOR.ESHOP5.Domain.Admin.Implement.OperGrantService();
            _sysSet = new EVMETOR.ESHOP5.Domain.Admin.Implement.SysSettingService();
        }
    }
}
