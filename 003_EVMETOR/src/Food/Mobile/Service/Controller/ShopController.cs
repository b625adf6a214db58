/*
 * Answers shop lookups for the mobile client: whether the header's shop passes
 * ShopDataAccess.CheckShop, and a shop's name by number.
 */
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Mobile.Middleware;
using EVMETOR.Food.Mobile.Middleware.Entities;
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Food.Mobile.Service.DataAccess;
using System.Web;
using System.Web.Http;

namespace EVMETOR.Food.Mobile.Service.Controller
{
    /// <summary>
    /// 门店的基本信息
    /// </summary>
    public class ShopController : BaseBusiController
    {

        /// <summary>
        /// 门店检查
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public APIResult ShopCheck()
        {
            var context = GetHeaderContext(Request);
            var dataAccess = new ShopDataAccess(context);

            // With no shop number in the headers, "1" is returned without querying.
            if (string.IsNullOrWhiteSpace(context.ShopNo))
            {
                return new APIResult { Success = true ,Data="1"};
            }

            // The check's numeric result is sent as a string, e.g. a result of 2 becomes "2".
            return new APIResult
            {
                Success = true,
                Data= ((int)dataAccess.CheckShop()).ToString()
            };
        }

        [HttpGet]
        [Route("Shop/Name/{shopno}")]
        /// <summary>
        /// 查找门店名称
        /// </summary>
        /// <returns></returns>
        public APIResult GetName(string shopno)
        {
            var response = new APIResult();
            var context = GetHeaderContext(Request);
            var dataAccess = new ShopDataAccess(context);
            // The name looked up is for the shop number in the route, not the header's shop.
            response.Data = dataAccess.GetName(shopno);
            response.Success = true;
            return response;
        }
    }
}
