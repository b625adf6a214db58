namespace EVMETOR.ESHOP5.Domain.Admin.Contract
{
    /// <summary>
    /// 系统参数
    /// </summary>
    public interface ISysSettingService
    {
        /// <summary>
        /// 是否启用价格数据授权
        /// </summary>
        bool UsePriceDataAuthorization();
    }
}
