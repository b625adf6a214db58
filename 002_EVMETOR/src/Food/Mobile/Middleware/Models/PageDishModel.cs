/*
 * One menu row that, per its summary, is either a category heading or a dish, with no field saying
 * which. A dish row carries price, optional OldPrice, picture, description and string flags, plus
 * lists of specs, cooking options and promotions. SpecModel gives each spec its own price pair and
 * fee flag.
 */
using System.Collections.Generic;

namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 菜谱中的一行：类别标题或菜品
    /// </summary>
    public class PageDishModel
    {
        public string ID { get; set; }
        public string HalfFlag { get; set; }
        public string IsSuit { get; set; }
        public string Name { get; set; }
        public string TypeNo { get; set; }
        public string Type { get; set; }
        public string DishSpec { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Nullable, unlike Price, so a row can carry no earlier price at all.
        /// </summary>
        public decimal? OldPrice { get; set; }
        public string Pic { get; set; }
        public string Desc { get; set; }
        public string Elect { get; set; }
        public string Unit { get; set; }
        public string IsWaterFee { get; set; }
        public string DiscountInfo { get; set; }
        /// <summary>
        /// No constructor fills these lists, unlike DishSuitOption, so Spec, Behaviors and
        /// Promotions stay null until set.
        /// </summary>
        public List<SpecModel> Spec { get; set; }
        public List<DishBehavior> Behaviors { get; set; }
        public List<DishPromotionModel> Promotions { get; set; }
    }

    /// <summary>
    /// 菜品规格
    /// </summary>
    public class SpecModel
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal? OldPrice { get; set; }
        public string IsWaterFee { get; set; }
    }
}
