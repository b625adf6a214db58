/*
 * Maps one recipe ingredient line. The three-part key bom_no, comb_item_no, item_no lets each
 * ingredient appear once per recipe and combined item, with its quantity and cost price.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EVMETOR.ESHOP5.Entity
{
    /// <summary>
    /// 配方明细
    /// </summary>
    public class t_bd_item_bom_detail
    {
        [Key, Column(Order = 0)]
        public string bom_no { get; set; }

        [Key, Column(Order = 1)]
        public string comb_item_no { get; set; }

        [Key, Column(Order = 2)]
        public string item_no { get; set; }

        public decimal item_qty { get; set; }

        public decimal cost_price { get; set; }
    }
}
