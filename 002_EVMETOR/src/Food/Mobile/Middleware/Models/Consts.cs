namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 请求参数的键名（与支付回调地址中写入的参数名一致）
    /// </summary>
    public static class Consts
    {
        /// <summary>
        /// 商户号
        /// </summary>
        public const string REQUEST_MERCHANT_NO_KEY = "evmetor_mno";
        /// <summary>
        /// 门店号
        /// </summary>
        public const string REQUEST_SHOP_NO_KEY = "evmetor_sno";
        /// <summary>
        /// 桌台号
        /// </summary>
        public const string REQUEST_TABLE_NO_KEY = "evmetor_tno";
        /// <summary>
        /// 用户标识
        /// </summary>
        public const string REQUEST_UUID_KEY = "evmetor_uuid";
    }
}
