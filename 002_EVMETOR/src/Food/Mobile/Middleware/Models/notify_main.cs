namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 支付平台回调通知
    /// </summary>
    public class notify_main
    {
        /// <summary>
        /// notify_body 的JSON
        /// </summary>
        public string body { get; set; }
    }

    /// <summary>
    /// 支付平台回调通知内容
    /// </summary>
    public class notify_body
    {
        public string out_trade_no { get; set; }
        public string pay_result { get; set; }
        public string pay_way { get; set; }
    }
}
