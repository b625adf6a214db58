/*
 * Holds one store's scan-ordering settings as plain properties, mostly strings. Nothing here
 * parses or validates them, so callers interpret codes such as ShopMode and Port themselves.
 */
namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 门店扫码点餐配置
    /// </summary>
    public class ConfigModel
    {
        public ConfigModel()
        {
            // An object made through this constructor starts with online pay on, not the bool
            // default false, and keeps it on until a caller sets it otherwise.
            EnableEvmetorPay = true;
        }

        public string ScanCodeShowType { get; set; }

        public string ScanCodePayWay { get; set; }

        public string EvmetorPayMerchantCode { get; set; }

        public string EvmetorPayMerchantSecret { get; set; }

        public string ScanCodeFastFoodMode { get; set; }

        public bool VersionCheck { get; set; }

        public string VersionMessage { get; set; }

        /// <summary>
        /// 营业模式：0 快餐
        /// </summary>
        public string ShopMode { get; set; }

        public bool EnableEvmetorPay { get; set; }

        public string UUID { get; set; }

        /// <summary>
        /// 支付回调端口
        /// </summary>
        public string Port { get; set; }
    }
}
