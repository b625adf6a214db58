// Stand-in for the payment SDK's answer model PayReturnToProduct.
namespace EvmetorPayCore
{
    public class PayReturnToProduct
    {
        /// <summary>
        /// 1: success / paid, 0: not paid yet, -1: failure
        /// </summary>
        public int tradeflag { get; set; }
        public string out_trade_no { get; set; }
        /// <summary>
        /// Pay channel of a paid trade (ALI, WX...)
        /// </summary>
        public string mobile_pay_way { get; set; }
        /// <summary>
        /// QR text of a pre-order
        /// </summary>
        public string qr_code { get; set; }
        public string message { get; set; }
    }
}
