/*
 * Store check outcomes with explicit values 0–2, which reordering the members won't change.
 */
namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 门店检查结果
    /// </summary>
    public enum enum_LoginStatus
    {
        有未结算订单 = 0,
        店铺不存在 = 1,
        店铺未开通 = 2
    }
}
