/*
 * Carries only a message, with no error code or extra data.
 */
using System;

namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 需要把消息返回给调用方的业务异常
    /// </summary>
    public class APIMessageException : Exception
    {
        public APIMessageException(string message) : base(message)
        {
        }
    }
}
