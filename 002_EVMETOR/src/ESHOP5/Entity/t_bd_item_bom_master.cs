/*
 * Maps a recipe header keyed by bom_no, naming its combined item, a Batch_output quantity and a
 * cost price.
 */
using System.ComponentModel.DataAnnotations;

namespace EVMETOR.ESHOP5.Entity
{
    /// <summary>
    /// 配方主表
    /// </summary>
    public class t_bd_item_bom_master
    {
        [Key]
        public string bom_no { get; set; }

        public string comb_item_no { get; set; }

        public decimal Batch_output { get; set; }

        public decimal cost_price { get; set; }
    }
}
