/*
 * Boots the web app. It registers routes, opens the table-sync WebSocket host and loads unpaid
 * orders into the pay cache. It then starts a payment check that PayCheck repeats 5 seconds after
 * each run ends.
 */
using System;
using System.Threading;
using System.Web.Http;
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Mobile.Service;

namespace EVMETOR
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// 支付轮询间隔（毫秒）
        /// </summary>
        const int PAY_CHECK_INTERVAL = 5000;

        /// <summary>
        /// 支付轮询定时器
        /// </summary>
        static Timer _payCheckTimer;

        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);

            // 桌台同步 WebSocket（addressPort+1）
            OrderWebSocketHost.Open();

            // 在线支付轮询：先载入未支付订单，再定时查询
            EvmetorPayOrderUtility.InitCache();
            // With period Infinite the timer fires once, after 5000 ms. The static field keeps the
            // timer referenced so it is not collected, and lets PayCheck re-arm it.
            _payCheckTimer = new Timer(PayCheck, null, PAY_CHECK_INTERVAL, Timeout.Infinite);
        }

        static void PayCheck(object state)
        {
            try
            {
                // Catching every exception keeps the Change call below reachable, so one failed
                // check does not end polling.
                EvmetorPayOrderUtility.DoOrderCheck();
            }
            catch (Exception ex)
            {
                Logger.Error("支付轮询异常！", ex);
            }
            // 上一轮结束后再排下一轮，避免重叠
            _payCheckTimer.Change(PAY_CHECK_INTERVAL, Timeout.Infinite);
        }
    }
}
