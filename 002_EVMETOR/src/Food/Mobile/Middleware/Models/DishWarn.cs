/*
 * Two small records: a dish and spec with its numwarm quantity for sold-out warnings, and a
 * branch's dish and spec used as a seat fee.
 */
namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 沽清（售罄）菜品
    /// </summary>
    public class DishWarn
    {
        public string dishno { get; set; }
        public string spec { get; set; }
        public decimal numwarm { get; set; }
    }

    /// <summary>
    /// 茶位费菜品
    /// </summary>
    public class WaterTeeFee
    {
        public string BranchNo { get; set; }
        public string DishNo { get; set; }
        public string Spec { get; set; }
    }
}
