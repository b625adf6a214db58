/*
 * Maps one swap on a material change sheet: old_item_no becomes item_no. The key sheet_no plus
 * old_item_no allows each old item only once per sheet.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EVMETOR.ESHOP5.Entity
{
    /// <summary>
    /// 原料变化单明细
    /// </summary>
    public class t_bd_item_replace_detail
    {
        [Key, Column(Order = 0)]
        public string sheet_no { get; set; }

        [Key, Column(Order = 1)]
        public string old_item_no { get; set; }

        public string item_no { get; set; }
    }
}
