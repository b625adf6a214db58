/*
 * Data holders for a decorating (production) sheet. The master names the finished item, its
 * quantity and the recipe branch, and each detail line is one raw material with quantity, price
 * and amount. Details carry no sheet number, so the caller links them to the master. Com_item_qty
 * starts with a capital letter, unlike its neighbours, and name-based copying is case-sensitive.
 */
using System;

namespace EVMETOR.ESHOP5.Domain
{
    /// <summary>
    /// 裱花单（生产单）主表
    /// </summary>
    public class MCMasterDominDTO
    {
        public string sheet_no { get; set; }

        public DateTime oper_date { get; set; }

        public string oper_id { get; set; }

        public string oper_name { get; set; }

        /// <summary>
        /// 制作机构
        /// </summary>
        public string branch_no { get; set; }

        public string branch_name { get; set; }

        /// <summary>
        /// 配方机构
        /// </summary>
        public string bom_branch_no { get; set; }

        public string order_man { get; set; }

        public string order_manName { get; set; }

        public string memo { get; set; }

        /// <summary>
        /// 制作的商品
        /// </summary>
        public string bom_item_no { get; set; }

        public string bom_item_name { get; set; }

        /// <summary>
        /// 制作数量
        /// </summary>
        public decimal Com_item_qty { get; set; }

        public decimal price { get; set; }

        public decimal sheet_amt { get; set; }
    }

    /// <summary>
    /// 裱花单明细（原料）
    /// </summary>
    public class MCDetailDominDTO
    {
        public string item_no { get; set; }

        public decimal real_qty { get; set; }

        public decimal price { get; set; }

        public decimal sub_amt { get; set; }
    }
}
