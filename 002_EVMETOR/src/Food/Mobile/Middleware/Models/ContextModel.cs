/*
 * Bundles one request's merchant, store, table and user identifiers with its full URL and the
 * HttpRequestMessage itself, as settable properties with no checks.
 */
using System.Net.Http;

namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 一次请求的商户、门店、桌台及用户信息
    /// </summary>
    public class ContextModel
    {
        public string MerchantNo { get; set; }

        public string ShopNo { get; set; }

        public string TableNo { get; set; }

        public string UUID { get; set; }

        /// <summary>
        /// 当前请求的完整地址
        /// </summary>
        public string NavigatorUrl { get; set; }

        public HttpRequestMessage Request { get; set; }
    }
}
