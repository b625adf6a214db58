/*
 * Gives the mobile ordering controllers a shared way to build a ContextModel describing the caller
 * from the request URL and the request itself.
 */
using EVMETOR.Food.Mobile.Middleware.Models;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace EVMETOR.Food.Mobile.Service.Controller
{
    public abstract class BaseBusiController : ApiController
    {
        public ContextModel GetHeaderContext(HttpRequestMessage request)
        {
            ContextModel contextModel = new ContextModel();
            var parampairs = request.GetQueryNameValuePairs();

            // Values come from the query string, not from headers. A missing key yields the
            // default pair, so the property becomes null, and with a repeated key the first value
            // wins.
            contextModel.MerchantNo = parampairs.Where(p => p.Key == Consts.REQUEST_MERCHANT_NO_KEY).FirstOrDefault().Value;
            contextModel.TableNo = parampairs.Where(p => p.Key == Consts.REQUEST_TABLE_NO_KEY).FirstOrDefault().Value;
            contextModel.ShopNo = parampairs.Where(p => p.Key == Consts.REQUEST_SHOP_NO_KEY).FirstOrDefault().Value;
            contextModel.UUID = parampairs.Where(p => p.Key == Consts.REQUEST_UUID_KEY).FirstOrDefault().Value;
            contextModel.NavigatorUrl = request.RequestUri.AbsoluteUri;

            contextModel.Request = request;

            return contextModel;
        }
    }
}
