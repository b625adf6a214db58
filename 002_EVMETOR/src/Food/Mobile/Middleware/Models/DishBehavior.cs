/*
 * Flat record for one cooking option of a dish. DishNo links it to the dish, and it carries the
 * option's type, its selection flags as strings, its surcharge and the chosen Count.
 */
namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 菜品做法
    /// </summary>
    public class DishBehavior
    {
        public string DishNo { get; set; }
        public string BehaviorNo { get; set; }
        public string BehaviorName { get; set; }
        public string BehaviorTypeNo { get; set; }
        public string BehaviorTypeName { get; set; }
        public string MultiSelect { get; set; }
        public string QtyFlag { get; set; }
        public decimal AddPrice { get; set; }
        public int Count { get; set; }
    }
}
