/*
 * Returns the shop's payment configuration for the caller named in the query string, with the
 * payment callback port taken from the application settings.
 */
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Food.Mobile.Service.DataAccess;
using EVMETOR.ESHOP5.Common;
using System.Web.Http;
using System.Configuration;


namespace EVMETOR.Food.Mobile.Service.Controller
{
    public class ConfigController : BaseBusiController
    {
        [Route("Config/PayConfig")]
        [HttpGet]
        public APIResult PayConfig()
        {
            var contextModel = GetHeaderContext(this.Request);
            var shopDataAccess = new ShopDataAccess(contextModel);
            APIResult result = new APIResult();
            ConfigModel config = shopDataAccess.GetConfig();
            // The stored port is replaced by the addressPort app setting, which is null when that
            // key is absent.
            config.Port = ConfigurationManager.AppSettings["addressPort"];//指定支付回调端口
            result.Data = config;
            result.Success = true;
            return result;

        }
    }
}
