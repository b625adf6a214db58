/*
 * Calls a store's ordering assistant over plain HTTP GET. Each public method names an endpoint and
 * its query pairs and hands them to Get, which builds the URL, logs it and returns the response
 * body. CheckShop turns any failure into false, while OrderConfirm, OrderFinish and CallPay let
 * exceptions reach the caller. Every request uses the same TIMEOUT for both waiting on the
 * response and reading the body.
 */
using EVMETOR.ESHOP5.Common;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace EVMETOR.Food.Mobile.Middleware
{
    /// <summary>
    /// 调用门店的扫码点餐助手（POS 端）的 HTTP 接口：http://{address}:{remotePort}/{接口}?参数
    /// </summary>
    public static class HttpClientHelper
    {
        /// <summary>
        /// 请求超时（毫秒）
        /// </summary>
        private const int TIMEOUT = 10000;

        /// <summary>
        /// 门店助手是否在线：接口返回成功即在线，连接失败或超时为不在线
        /// </summary>
        public static bool CheckShop(string remotePort, string shopNo, string address)
        {
            try
            {
                // The response body is ignored: any successful reply means online. An error
                // status, timeout or refused connection ends up in the catch.
                Get(remotePort, address, "CheckShop", "shopno", shopNo);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("门店{0}的点餐助手不在线：{1}", shopNo, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 通知门店有新订单；失败时抛出异常
        /// </summary>
        public static string OrderConfirm(string remotePort, string shopNo, string orderNo, string address)
        {
            return Get(remotePort, address, "OrderConfirm", "shopno", shopNo, "orderno", orderNo);
        }

        /// <summary>
        /// 通知门店账单已支付；失败时抛出异常
        /// </summary>
        public static string OrderFinish(string remotePort, string shopNo, string tableNo, string billNo, string payNo, string amount, string address)
        {
            return Get(remotePort, address, "OrderFinish", "shopno", shopNo, "tableno", tableNo, "billno", billNo, "payno", payNo, "amount", amount);
        }

        /// <summary>
        /// 通知门店桌台呼叫买单；失败时抛出异常
        /// </summary>
        public static string CallPay(string remotePort, string shopNo, string tableNo, string address)
        {
            return Get(remotePort, address, "CallPay", "shopno", shopNo, "tableno", tableNo);
        }

        /// <summary>
        /// GET 请求，返回应答正文；非 2xx 应答抛出 WebException
        /// </summary>
        private static string Get(string remotePort, string address, string action, params string[] query)
        {
            var url = new StringBuilder();
            // A null or empty address falls back to localhost; remotePort is inserted as given.
            url.AppendFormat("http://{0}:{1}/{2}", string.IsNullOrEmpty(address) ? "localhost" : address, remotePort, action);
            for (int i = 0; i + 1 < query.Length; i += 2)
            {
                // Only values are escaped, and a null value becomes empty; names are appended as
                // they are.
                url.Append(i == 0 ? "?" : "&").Append(query[i]).Append("=").Append(Uri.EscapeDataString(query[i + 1] ?? string.Empty));
            }
            Logger.Info("调用点餐助手：" + url);
            var request = (HttpWebRequest)WebRequest.Create(url.ToString());
            request.Method = "GET";
            // Timeout bounds getting the response, and ReadWriteTimeout bounds reading the body
            // stream.
            request.Timeout = TIMEOUT;
            request.ReadWriteTimeout = TIMEOUT;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // The body is decoded as UTF-8 whatever charset the reply declares.
                return reader.ReadToEnd();
            }
        }
    }
}
