/*
 * Serves files from disk for HTTP requests, choosing the content type from the file extension and
 * using one configured version string as the ETag for every file. A request that sends that ETag
 * back in If-None-Match, together with If-Modified-Since, gets 304 Not Modified unless caching is
 * turned off. Otherwise text files are read as UTF-8 strings and other files are streamed.
 * Changing the fileVersion setting therefore makes every cached copy stale at once.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Mobile.Middleware;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Configuration;

namespace EVMETOR.Food.Mobile.Service
{

    public class StaticFileCore
    {

        /// <summary>
        /// Single shared instance: the constructor is private, so this field and Instance give the
        /// only object.
        /// </summary>
        public static StaticFileCore instance = new StaticFileCore();

        private Dictionary<string, string> mimedict;

        private static object LOCK_ITEM = new object();

        private StaticFileCore()
        {
        }

        public static StaticFileCore Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Read from the fileVersion app setting on first use and kept. A missing setting stays
        /// null and is read again on each call.
        /// </summary>
        static string fileVersion = null;

        public static string FileVersion
        {
            get
            {
                if (fileVersion == null)
                {
                    fileVersion = ConfigurationManager.AppSettings["fileVersion"];
                }
                return fileVersion;
            }
        }

        public HttpResponseMessage Get(HttpRequestMessage request, string path, bool notCache = false)
        {
            
            if (System.IO.File.Exists(path))
            {
                var fileInfo = new System.IO.FileInfo(path);
                var response = new HttpResponseMessage();

                var version = string.Format("\"{0}\"", FileVersion);
                // Any value other than exactly "false", including a missing setting, enables 304
                // replies; notCache turns them off.
                bool enable304 = ConfigurationManager.AppSettings["Enable304"] != "false";
                if (notCache) enable304 = false;
                var headerValue = request.Headers.IfNoneMatch.FirstOrDefault();
                // All of these must hold: If-Modified-Since is present, the first If-None-Match
                // tag equals the version wrapped in double quotes, and 304 replies are enabled.
                if (request.Headers.IfModifiedSince.HasValue && headerValue != null && headerValue.Tag == version && enable304 != false)
                {
                    response.StatusCode = System.Net.HttpStatusCode.NotModified;
                }
                else
                {
                    var mime = GetMime(path);


                    // Only text types from the table are read as strings. text/plain, which
                    // GetMime returns for unknown extensions, is not a table value, so such files
                    // are streamed as bytes.
                    if (mime.StartsWith("text") && MIMEDict.ContainsValue(mime))
                    {
                        response.Content = new StringContent(System.IO.File.ReadAllText(path), Encoding.UTF8);
                    }
                    else if (mime.StartsWith("image") || mime.StartsWith("application"))
                    {
                        response.Content = new StreamContent(System.IO.File.OpenRead(path));
                    }
                    else
                    {
                        response.Content = new StreamContent(System.IO.File.OpenRead(path));
                    }

                    // Keeps the utf-8 charset that StringContent sets while replacing the media
                    // type; streamed content gets no charset.
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue(mime) { CharSet = response.Content.Headers.ContentType?.CharSet };
                    if (!notCache)
                    {
                        // Allows public caching for 48 hours, with Expires two days ahead.
                        // Last-Modified is the response time, not the file's.
                        response.Headers.ETag = new EntityTagHeaderValue(version);
                        response.Headers.CacheControl = new CacheControlHeaderValue();
                        response.Headers.CacheControl.Public = true;
                        response.Headers.CacheControl.MaxAge = TimeSpan.FromHours(48);
                        response.Content.Headers.Expires = DateTimeOffset.Now.AddDays(2);
                        response.Content.Headers.LastModified = DateTime.Now;
                    }
                }
                return response;
            }
            else
            {
                Logger.Error("服务器收到静态文件请求，但是没有找到对应文件：" + path);
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
        }

        /// <summary>
        /// Built once under LOCK_ITEM and then shared. Keys are lowercase extensions without the
        /// dot.
        /// </summary>
        public Dictionary<string, string> MIMEDict
        {
            get
            {
                lock (LOCK_ITEM)
                {
                    if (mimedict == null)
                    {
                        mimedict = new Dictionary<string, string>();
                        mimedict.Add("css", "text/css");
                        mimedict.Add("js", "text/javascript");
                        mimedict.Add("htm", "text/html");
                        mimedict.Add("html", "text/html");
                        mimedict.Add("png", "image/png");
                        mimedict.Add("jpg", "image/jpeg");
                        mimedict.Add("bmp", "image/bmp");
                        mimedict.Add("gif", "image/gif");
                        mimedict.Add("eot", "application/octet-stream");
                        mimedict.Add("svg", "image/svg+xml");
                        mimedict.Add("otf", "application/x-font-opentype");
                        mimedict.Add("ttf", "application/x-font-truetype");
                        mimedict.Add("woff", "application/x-font-woff");
                        mimedict.Add("woff2", "application/x-font-woff2");
                    }
                }
                return mimedict;
            }
        }

        /// <summary>
        /// Takes the text after the last dot, lowercased, e.g. "lib/app.min.JS" gives "js" and
        /// text/javascript. An empty path, or one without a known extension, gives text/plain.
        /// </summary>
        public string GetMime(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                var arr = path.Split('.');
                var ext = arr[arr.Length - 1].ToLower();
                if (MIMEDict.ContainsKey(ext))
                {
                    return MIMEDict[ext];
                }
            }
            return "text/plain";
        }
    }
}
