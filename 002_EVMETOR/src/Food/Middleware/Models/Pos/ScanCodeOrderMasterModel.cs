/*
 * Carries a scan-to-order order header: shop, branch, customer openid, order and table numbers,
 * total cost, state, payment fields and card balance, with its lines in Details. deliverdate is
 * kept as a string, not a date.
 */
using System;
using System.Collections.Generic;

namespace EVMETOR.Food.Middleware.Models.Pos
{
    /// <summary>
    /// 扫码点餐订单主表（wxsf_order_dish）
    /// </summary>
    public class ScanCodeOrderMasterModel
    {
        public string shopid { get; set; }
        public string branchno { get; set; }
        public string openid { get; set; }
        public string orderno { get; set; }
        public decimal? total_cost { get; set; }
        public string memo { get; set; }
        public DateTime? operdate { get; set; }
        public string tableorderno { get; set; }
        public string tableno { get; set; }
        public string state { get; set; }
        public string deliverdate { get; set; }
        public string payflag { get; set; }
        public string paymode { get; set; }
        public string wxpayno { get; set; }
        public string upflag { get; set; }
        public string card_id { get; set; }
        public decimal? card_remain { get; set; }
        public int? personnum { get; set; }
        /// <summary>
        /// 前台账单号
        /// </summary>
        public string billno { get; set; }
        /// <summary>
        /// 快餐模式，参与生成订单号
        /// </summary>
        public string fastmode { get; set; }
        /// <summary>
        /// Details holds the order lines and is null until a list is assigned.
        /// </summary>
        public List<ScanCodeOrderDetailModel> Details { get; set; }
    }
}
