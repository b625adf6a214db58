/*
 * Special price for one dish and spec at a store, bounded by BeginTime–EndTime and one string flag
 * per weekday. Available is a separate bool that this class never derives.
 */
using System;

namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 菜品特价
    /// </summary>
    public class SpecialPriceModel
    {
        public string DishNo { get; set; }
        public string Spec { get; set; }
        public decimal Price { get; set; }
        public string ShopNo { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Sun { get; set; }
        public string Mon { get; set; }
        public string Tue { get; set; }
        public string Wed { get; set; }
        public string Thu { get; set; }
        public string Fri { get; set; }
        public string Sat { get; set; }
        public bool Available { get; set; }
    }
}
