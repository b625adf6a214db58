namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 商户数据来源：美食通 / 新时空
    /// </summary>
    public enum DataSourceType
    {
        MST,
        XSK
    }
}
