/*
 * Maps one central allocation row: quantity fh_num of item_no for branch_no, tied to a flow_no and
 * a sheet_no, with a creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EVMETOR.ESHOP5.Entity
{
    /// <summary>
    /// 中央分货单
    /// </summary>
    public class t_bak_fenhuo
    {
        /// <summary>
        /// id is generated by the database on insert.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int id { get; set; }

        public string flow_no { get; set; }

        public string sheet_no { get; set; }

        public string branch_no { get; set; }

        public string item_no { get; set; }

        /// <summary>
        /// fh_num is nullable, so a row may exist with no quantity.
        /// </summary>
        public decimal? fh_num { get; set; }

        public DateTime created { get; set; }
    }
}
