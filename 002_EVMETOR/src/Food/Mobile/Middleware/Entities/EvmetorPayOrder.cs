/*
 * Maps one payment order row. It records where the payment came from (app, branch, POS, operator,
 * merchant, shop, table), the amount, several order and trade references, the order itself as text
 * in order_json, and a state flag.
 */
using EVMETOR.Core.Data.Mapping;
using System;

namespace EVMETOR.Food.Mobile.Middleware.Entities
{
    /// <summary>
    /// 易付Pay支付单（列名与属性名相同）
    /// </summary>
    [Table("U_EvmetorPayOrder")]
    public class EvmetorPayOrder
    {
        /// <summary>
        /// interface_type and is_web are ints, unlike the string flags elsewhere in the row.
        /// </summary>
        public int interface_type { get; set; }
        public int is_web { get; set; }
        public string app_name { get; set; }
        public string softdog_id { get; set; }
        public string branch_no { get; set; }
        public string flow_no { get; set; }
        public string server_ip { get; set; }
        /// <summary>
        /// total_amount is a string, so any arithmetic needs parsing first.
        /// </summary>
        public string total_amount { get; set; }
        public string evmetor_pay_id { get; set; }
        public string order_title { get; set; }
        public string branch_name { get; set; }
        public string evmetor_posid { get; set; }
        public string evmetor_oper_id { get; set; }
        public string evmetor_oper_name { get; set; }
        public string pay_way { get; set; }
        public string merchant_no { get; set; }
        public string shop_no { get; set; }
        public string table_no { get; set; }
        public string order_json { get; set; }
        public string afterPay { get; set; }
        /// <summary>
        /// 发起支付的用户UUID
        /// </summary>
        public string pay_message { get; set; }
        public string order_no { get; set; }
        public string out_trade_no { get; set; }
        /// <summary>
        /// pay_create_date is nullable and stays null until a value is written.
        /// </summary>
        public DateTime? pay_create_date { get; set; }
        /// <summary>
        /// 0：未支付，1：已支付
        /// </summary>
        public string state { get; set; }
    }
}
