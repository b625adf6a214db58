/*
 * Describes one buy-and-get or trade-up offer on a dish and spec. It names the sub dish given or
 * sold with its quantity and surcharge, the store, a BeginTime–EndTime window and one string flag
 * per weekday.
 */
using System;

namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 菜品的买赠、换购促销
    /// </summary>
    public class DishPromotionModel
    {
        public string SheetNo { get; set; }
        public string DishNo { get; set; }
        public string Spec { get; set; }
        public decimal PriceAdd { get; set; }
        /// <summary>
        /// 1：买赠，2：换购
        /// </summary>
        public string PromotionType { get; set; }
        public string SubDishNo { get; set; }
        public string SubDishSpec { get; set; }
        public decimal SubDishNum { get; set; }
        public string SubDishName { get; set; }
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
        /// <summary>
        /// A separate bool; nothing in this class derives it from the time window or the weekday
        /// flags.
        /// </summary>
        public bool Available { get; set; }
    }
}
