// Stand-in for the payment SDK's request model EvmetorPayInfo: the fields the web application fills.
namespace EvmetorPayCore
{
    public class EvmetorPayInfo
    {
        /// <summary>
        /// 10: pre-order (QR code), 3: query
        /// </summary>
        public int interface_type { get; set; }
        public int is_web { get; set; }
        public string pay_way { get; set; }
        public string out_trade_no { get; set; }
        /// <summary>
        /// Time of the original trade, yyyyMMdd HH:mm:ss
        /// </summary>
        public string OrgTradeTime { get; set; }
        public string app_name { get; set; }
        public string softdog_id { get; set; }
        public string branch_no { get; set; }
        public string flow_no { get; set; }
        public string server_ip { get; set; }
        public string total_amount { get; set; }
        public string evmetor_pay_id { get; set; }
        public string order_title { get; set; }
        public string branch_name { get; set; }
        public string evmetor_posid { get; set; }
        public string evmetor_oper_id { get; set; }
        public string evmetor_oper_name { get; set; }
        public string notify_url { get; set; }
    }
}
