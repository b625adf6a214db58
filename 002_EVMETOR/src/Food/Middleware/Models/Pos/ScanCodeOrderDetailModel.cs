/*
 * Carries one line of a scan-to-order meal order. It holds shop and branch, the customer openid
 * and order number, and the dish with its ids, name, unit and spec. It also has quantity, current
 * and original sale price, several flag and code fields, the bill number, a message and a person
 * count. Nullable numbers and dates stay null when no value was supplied.
 */
using System;

namespace EVMETOR.Food.Middleware.Models.Pos
{
    /// <summary>
    /// 扫码点餐订单明细（wxsf_order_detail）
    /// </summary>
    public class ScanCodeOrderDetailModel
    {
        public string shopid { get; set; }
        public string branch_no { get; set; }
        public string openid { get; set; }
        public string orderno { get; set; }
        public string itemid { get; set; }
        public string itemno { get; set; }
        public string item_name { get; set; }
        public string item_unit { get; set; }
        public string item_spec { get; set; }
        public decimal? ordernum { get; set; }
        public decimal? saleprice { get; set; }
        public decimal? saleprice_org { get; set; }
        public string type { get; set; }
        public decimal? add_suit { get; set; }
        public string suitflag { get; set; }
        public string suitno { get; set; }
        public string special { get; set; }
        public DateTime? operdate { get; set; }
        public string behaviors { get; set; }
        /// <summary>
        /// 是否半份
        /// </summary>
        public string half { get; set; }
        public string billno { get; set; }
        public string message { get; set; }
        /// <summary>
        /// person is not nullable, so it reads 0 when not set.
        /// </summary>
        public int person { get; set; }
        public string billmemo { get; set; }
    }
}
