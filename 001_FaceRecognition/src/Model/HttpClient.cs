/*
 * Sends synchronous HTTP requests through HttpWebRequest and returns the body as a UTF-8 string,
 * alongside JSON, MD5 and Unix-time helpers. SendData and SendDataEx build the request in
 * CreateRequest, which picks the Content-Type from the ModelType, and read the reply in
 * GetResponse. DownloadPic has its own path that yields an image. Any WebException is passed
 * through StatusError, which puts the status code and error body into the message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace FaceRecognition.Model
{
    /// <summary>
    /// HTTP请求
    /// </summary>
    public static class HttpClient
    {
        /// <summary>
        /// UNIX时间精度
        /// </summary>
        public enum TimePrecision
        {
            /// <summary>
            /// 秒
            /// </summary>
            Second,
            /// <summary>
            /// 毫秒
            /// </summary>
            Millisecond
        }

        /// <summary>
        /// 光线猎手接口用的时间精度（秒）
        /// </summary>
        public static TimePrecision UNIXPrecision = TimePrecision.Second;

        /// <summary>
        /// 深智接口用的时间精度（毫秒）
        /// </summary>
        public static TimePrecision UNIXPrecision_Ex = TimePrecision.Millisecond;

        /// <summary>
        /// The epoch is in UTC, and DateTimeToUNIX converts its input to UTC first, so the result
        /// does not depend on the local time zone.
        /// </summary>
        private static readonly DateTime _unixStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// 发送请求，返回应答内容
        /// </summary>
        /// <param name="type">接口类型，决定Content-Type</param>
        /// <param name="url">地址</param>
        /// <param name="data">请求内容（POST时发送）</param>
        /// <param name="headers">请求头</param>
        /// <param name="isPost">true为POST，false为GET</param>
        /// <param name="timeout">连接超时（毫秒）</param>
        /// <param name="readWriteTimeout">读写超时（毫秒）</param>
        public static string SendData(ModelType type, string url, string data, Dictionary<string, string> headers, bool isPost, int timeout, int readWriteTimeout)
        {
            // A null body becomes zero bytes, and Send drops the body entirely for GET.
            return Send(type, url, Encoding.UTF8.GetBytes(data ?? string.Empty), headers, isPost, timeout, readWriteTimeout);
        }

        /// <summary>
        /// 发送二进制内容（如升级包），返回应答内容
        /// </summary>
        public static string SendDataEx(ModelType type, string url, byte[] data, Dictionary<string, string> headers, bool isPost, int timeout, int readWriteTimeout)
        {
            HttpWebRequest request = CreateRequest(type, url, headers, isPost, timeout, readWriteTimeout);
            // Replaces the Content-Type that CreateRequest chose from type, so type has no effect
            // on this request. The bytes are written whatever isPost says.
            request.ContentType = "application/octet-stream";
            return GetResponse(request, data);
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        public static Image DownloadPic(string url, int timeout, int readWriteTimeout)
        {
            // Bypasses CreateRequest, so no custom headers, Content-Type or KeepAlive setting
            // apply.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = timeout;
            request.ReadWriteTimeout = readWriteTimeout;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The body is buffered because GDI+ needs the source stream for as long as the
                    // image lives. Position is reset because CopyTo leaves it at the end.
                    stream.CopyTo(ms);
                    ms.Position = 0;
                    using (Image img = Image.FromStream(ms))
                    {
                        // The copy detaches the result from the stream, so img and ms can be
                        // disposed afterwards; the caller owns the returned image.
                        return new Bitmap(img);
                    }
                }
            }
            catch (WebException ex)
            {
                throw StatusError(ex);
            }
        }

        public static string SerializeObject(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// 本地时间转UNIX时间
        /// </summary>
        public static long DateTimeToUNIX(DateTime time, TimePrecision precision)
        {
            // ToUniversalTime treats an Unspecified kind as local time. The cast drops fractions,
            // so 10.9 s after the epoch gives 10 in seconds or 10900 in milliseconds.
            TimeSpan span = time.ToUniversalTime() - _unixStart;
            return precision == TimePrecision.Millisecond ? (long)span.TotalMilliseconds : (long)span.TotalSeconds;
        }

        /// <summary>
        /// MD5（UTF-8，32位大写）
        /// </summary>
        public static string GetMD5(string str)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    // X2 writes each of the 16 hash bytes as two uppercase hex digits, giving 32
                    // characters.
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
        }

        private static string Send(ModelType type, string url, byte[] data, Dictionary<string, string> headers, bool isPost, int timeout, int readWriteTimeout)
        {
            HttpWebRequest request = CreateRequest(type, url, headers, isPost, timeout, readWriteTimeout);
            return GetResponse(request, isPost ? data : null);
        }

        private static HttpWebRequest CreateRequest(ModelType type, string url, Dictionary<string, string> headers, bool isPost, int timeout, int readWriteTimeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = isPost ? "POST" : "GET";
            request.Timeout = timeout;
            request.ReadWriteTimeout = readWriteTimeout;
            // The connection is closed after each reply instead of being kept for reuse.
            request.KeepAlive = false;
            // FormData and Reconova send form-urlencoded bodies and WeiXin sends plain text. Every
            // other type, such as ReadSense or DeepGlint, sends JSON; all are declared as UTF-8.
            switch (type)
            {
                case ModelType.FormData:
                case ModelType.Reconova:
                    request.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                    break;
                case ModelType.WeiXin:
                    request.ContentType = "text/plain;charset=utf-8";
                    break;
                default:
                    request.ContentType = "application/json;charset=utf-8";
                    break;
            }
            if (headers != null)
            {
                foreach (var item in headers)
                {
                    // The indexer replaces a header of the same name. Restricted headers such as
                    // Content-Type throw ArgumentException when set this way.
                    request.Headers[item.Key] = item.Value;
                }
            }
            return request;
        }

        private static string GetResponse(HttpWebRequest request, byte[] data)
        {
            try
            {
                if (data != null)
                {
                    // ContentLength must be set before GetRequestStream. The stream is closed
                    // before GetResponse so the body is complete when the reply is requested.
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // The reply is decoded as UTF-8 regardless of the charset the server declares.
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                throw StatusError(ex);
            }
        }

        /// <summary>
        /// HTTP错误：消息里带状态码，401为"未经授权"，调用方按此区分
        /// </summary>
        private static Exception StatusError(WebException ex)
        {
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response == null)
            {
                // Failures with no HTTP response, such as timeouts or unresolved hosts, are passed
                // on unchanged.
                return ex;
            }
            int code = (int)response.StatusCode;
            string text;
            // Only 401 and 404 get fixed text; other codes use the server's status description.
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    text = "未经授权";
                    break;
                case HttpStatusCode.NotFound:
                    text = "未找到";
                    break;
                default:
                    text = response.StatusDescription;
                    break;
            }
            // Reading the error body is best effort, and any failure leaves it empty.
            string body = string.Empty;
            try
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
            }
            catch
            {
            }
            response.Close();
            // For a 401 with body {"m":1}, the message reads 远程服务器返回错误: (401) 未经授权。{"m":1}. The
            // closed response is not attached, but the original exception and its Status are kept.
            return new WebException("远程服务器返回错误: (" + code + ") " + text + "。" + body, ex, ex.Status, null);
        }
    }
}
