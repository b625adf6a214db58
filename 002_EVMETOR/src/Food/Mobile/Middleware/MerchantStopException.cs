/*
 * Plain exception carrying only a message, documented as signalling that a merchant's scan
 * ordering is disabled.
 */
using System;

namespace EVMETOR.Food.Mobile.Middleware
{
    /// <summary>
    /// 商户的扫码点餐已停用
    /// </summary>
    public class MerchantStopException : Exception
    {
        public MerchantStopException(string message) : base(message)
        {
        }
    }
}
