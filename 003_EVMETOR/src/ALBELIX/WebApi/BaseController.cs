/*
 * Base class for the ALBELIX API controllers, marked with EvmetorAuthorize. It keeps the app
 * service its subclass passes in and reads the current operator, branch and stock from
 * GlobalContext.Gvar. Each Current property yields null when Gvar is null instead of throwing.
 */
using System.Web.Http;
using EVMETOR.ESHOP5.Application.Core;
using EVMETOR.ESHOP5.Common;

namespace EVMETOR.ALBELIX.WebApi
{
    /// <summary>
    /// ALBELIX 接口基类：许可验证，当前登录操作员与机构
    /// </summary>
    [EvmetorAuthorize]
    public abstract class BaseController : ApiController
    {
        /// <summary>
        /// The private setter means only the constructor assigns it; Dispose below relies on it.
        /// </summary>
        protected BaseAppService AppService { get; private set; }

        protected BaseController(BaseAppService appService)
        {
            AppService = appService;
        }

        protected string CurrentOperId
        {
            get { return GlobalContext.Gvar == null ? null : GlobalContext.Gvar.OperId; }
        }

        protected string CurrentOperName
        {
            get { return GlobalContext.Gvar == null ? null : GlobalContext.Gvar.OperName; }
        }

        protected string CurrentBranchNo
        {
            get { return GlobalContext.Gvar == null ? null : GlobalContext.Gvar.LoginBranchNo; }
        }

        protected string CurrentBranchName
        {
            get { return GlobalContext.Gvar == null ? null : GlobalContext.Gvar.BranchName; }
        }

        protected string CurrentBranchTradeType
        {
            get { return GlobalContext.Gvar == null ? null : GlobalContext.Gvar.BranchTradeType; }
        }

        protected string CurrentStockNo
        {
            get { return GlobalContext.Gvar == null ? null : GlobalContext.Gvar.StockNo; }
        }

        protected string CurrentStockName
        {
            get { return GlobalContext.Gvar == null ? null : GlobalContext.Gvar.StockName; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes only the service given to the constructor; a null one would throw here.
                AppService.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
