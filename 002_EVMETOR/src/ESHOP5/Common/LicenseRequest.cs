/*
 * Message shapes for the license service. LicenseRequest is the plain payload, and Request and
 * Response are generic envelopes that carry a version. Default and DataContent hold encrypted text
 * and its signature, and LicHelperException reports failures.
 */
using System;

namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 许可服务请求内容（AES 加密后放入 Request&lt;Default&gt;.Data.Content）
    /// </summary>
    public class LicenseRequest
    {
        public LicenseRequestId RequId { get; set; }

        public int ProductId { get; set; }

        public string BranchNo { get; set; }

        public string OperId { get; set; }

        public string DbName { get; set; }

        public int Flag { get; set; }

        public string SysGuid { get; set; }

        public string Data { get; set; }
    }

    /// <summary>
    /// 许可服务请求包
    /// </summary>
    public class Request<T>
    {
        public string Version { get; set; }

        public T Data { get; set; }
    }

    /// <summary>
    /// 许可服务应答包
    /// </summary>
    public class Response<T>
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public string Version { get; set; }

        public T Data { get; set; }
    }

    /// <summary>
    /// 加密内容
    /// </summary>
    public class Default
    {
        public string Content { get; set; }
    }

    /// <summary>
    /// 加密内容及其签名
    /// </summary>
    public class DataContent : Default
    {
        public string Sign { get; set; }
    }

    /// <summary>
    /// 许可服务异常
    /// </summary>
    public class LicHelperException : Exception
    {
        public LicHelperException(string message) : base(message)
        {
        }

        /// <summary>
        /// The inner message is appended with no separator, so "Login failed" and "timeout" give
        /// "Login failedtimeout". innerException must not be null, because its Message is read
        /// before the base constructor runs.
        /// </summary>
        public LicHelperException(string message, Exception innerException) : base(message + innerException.Message, innerException)
        {
        }
    }
}
