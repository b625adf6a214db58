/*
 * Plain data holders for a direct store-to-store transfer-out sheet: one master record and its
 * detail lines, with no behaviour. The detail has no sheet_no, so the caller keeps each line tied
 * to its master. AutoMapperHelper matches these snake-case names exactly and case-sensitively.
 */
using System;

namespace EVMETOR.ESHOP5.Domain
{
    /// <summary>
    /// 店间直调出库单主表
    /// </summary>
    public class DOMasterDominDTO
    {
        public string sheet_no { get; set; }

        public DateTime oper_date { get; set; }

        public string oper_id { get; set; }

        public string oper_name { get; set; }

        /// <summary>
        /// 调出机构
        /// </summary>
        public string branch_no { get; set; }

        public string branch_name { get; set; }

        /// <summary>
        /// 调入机构
        /// </summary>
        public string d_branch_no { get; set; }

        public string d_branch_name { get; set; }

        public string order_man { get; set; }

        public string order_manName { get; set; }

        public string memo { get; set; }

        /// <summary>
        /// The amounts are decimal, so sums avoid binary floating-point rounding.
        /// </summary>
        public decimal sheet_amt { get; set; }
    }

    /// <summary>
    /// 店间直调出库单明细
    /// </summary>
    public class DODetailDominDTO
    {
        public int flow_id { get; set; }

        public int row_id { get; set; }

        public string item_no { get; set; }

        public decimal large_qty { get; set; }

        public decimal real_qty { get; set; }

        public decimal price { get; set; }

        public decimal sub_amt { get; set; }

        public decimal tax { get; set; }

        public string memo { get; set; }
    }
}
