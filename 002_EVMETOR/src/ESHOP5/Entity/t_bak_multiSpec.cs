/*
 * Maps a link between an item_no and a spec_item_no, with the spec's short name, a status, and who
 * last changed it and when.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EVMETOR.ESHOP5.Entity
{
    /// <summary>
    /// 商品多规格
    /// </summary>
    public class t_bak_multiSpec
    {
        /// <summary>
        /// Id is generated by the database on insert, so new rows leave it unset.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        public string item_no { get; set; }

        public string spec_item_no { get; set; }

        public string spec_item_easyname { get; set; }

        public string status { get; set; }

        public string oper { get; set; }

        public DateTime? updated { get; set; }
    }
}
