/*
 * Flat envelope: a success flag, a message text and an untyped payload.
 */
namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 接口统一返回结果
    /// </summary>
    public class APIResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public object Data { get; set; }
    }
}
