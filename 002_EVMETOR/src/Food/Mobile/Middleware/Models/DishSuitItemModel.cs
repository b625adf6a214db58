/*
 * Models set meals. DishSuitOption is one option group, and its SuitItems hold the candidate
 * dishes, each with quantity, surcharge, default flag and selection state (Choosed, ChooseCount).
 */
using System.Collections.Generic;

namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 套餐的可选菜品
    /// </summary>
    public class DishSuitItemModel
    {
        public string SuitItem { get; set; }
        public string SuitNo { get; set; }
        public string SuitItemName { get; set; }
        public decimal Num { get; set; }
        public int FlowId { get; set; }
        public string DishNo { get; set; }
        public string Spec { get; set; }
        public decimal PriceAdd { get; set; }
        public string Default { get; set; }
        public bool Choosed { get; set; }
        public int ChooseCount { get; set; }
    }

    /// <summary>
    /// 套餐的一个选项组
    /// </summary>
    public class DishSuitOption
    {
        public DishSuitOption()
        {
            // The list starts empty rather than null, so a new group can take Add at once; the
            // public setter can still replace it with null.
            SuitItems = new List<DishSuitItemModel>();
        }

        public string Index { get; set; }
        public decimal Count { get; set; }
        public List<DishSuitItemModel> SuitItems { get; set; }
    }
}
