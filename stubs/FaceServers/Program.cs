// 替身：人脸库访问的各台设备和云（Ejeton 终端、ReadSense / Reconova / DeepGlint 云、Orion 相机），
// 本机 127.0.0.1 上每个服务一个端口。公共部分：启动参数、HTTP 监听、抓拍事件和图片目录。
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FaceServers
{
    /// <summary>
    /// 一次请求
    /// </summary>
    class Req
    {
        public string Method;
        public string Path;
        public NameValueCollection Query;
        public NameValueCollection Headers;
        public byte[] Body;
        public string Host;
        public string ContentType;

        public string Text { get { return Encoding.UTF8.GetString(Body); } }

        public JObject Json { get { return Body.Length == 0 ? new JObject() : JObject.Parse(Text); } }

        public NameValueCollection Form { get { return HttpUtility.ParseQueryString(Text); } }

        /// <summary>
        /// 本服务上图片的地址
        /// </summary>
        public string PictureUrl(string picture)
        {
            return "http://" + Host + "/pictures/" + picture;
        }
    }

    /// <summary>
    /// 一次应答
    /// </summary>
    class Reply
    {
        public int Status = 200;
        public string Type = "application/json; charset=utf-8";
        public byte[] Body;

        public static Reply Json(object o, int status = 200)
        {
            return Text(JsonConvert.SerializeObject(o), status);
        }

        public static Reply Text(string s, int status = 200)
        {
            return new Reply() { Status = status, Body = Encoding.UTF8.GetBytes(s) };
        }

        public static Reply Unauthorized()
        {
            return Json(new { error = "未经授权" }, 401);
        }

        public static Reply NotFound()
        {
            return Json(new { error = "404 未找到" }, 404);
        }
    }

    /// <summary>
    /// 相机报来的一次抓拍（进店事件）
    /// </summary>
    class Capture
    {
        public string Id;
        public string Person;
        public string Picture;
        public int Age;
        public string Gender;
        public string ShopId;
        public string DeviceId;
        public double FaceScore;
        public DateTime At;

        public bool Matches(string shopId, string deviceId)
        {
            return (string.IsNullOrEmpty(shopId) || string.IsNullOrEmpty(ShopId) || shopId == ShopId)
                && (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(DeviceId) || deviceId == DeviceId);
        }
    }

    static class Program
    {
        internal static readonly object Lock = new object();
        internal static readonly List<Capture> Captures = new List<Capture>();
        internal static Dictionary<string, string> Options = new Dictionary<string, string>()
        {
            { "data", "data" },
            { "ejeton-port", "8090" },
            { "readsense-port", "8091" },
            { "reconova-port", "8092" },
            { "deepglint-port", "8093" },
            { "orion-port", "11181" },
            { "aes-key", "YOUR_DEVICE_AES_KEY" },
            { "account", "13800000000" },
            { "password", "123456" },
            { "token-ttl", "7200" },
            { "apk-version", "1.0.0" },
            { "orion-version", "1.0.0" },
        };

        internal static string PictureDir;

        static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                Options[args[i].TrimStart('-')] = args[i + 1];
            }
            PictureDir = Path.Combine(Options["data"], "pictures");
            Directory.CreateDirectory(PictureDir);
            Ejeton.Load();

            Listen("ejeton-port", Ejeton.Handle);
            Listen("readsense-port", Clouds.ReadSense);
            Listen("reconova-port", Clouds.Reconova);
            Listen("deepglint-port", Clouds.DeepGlint);
            Listen("orion-port", Clouds.Orion);
            Console.WriteLine("FaceServers 已启动，数据目录：" + Path.GetFullPath(Options["data"]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 每个端口一个 TCP 监听，一个连接一次请求（Connection: close）。
        /// 不用 HttpListener：Mono 的 HttpListener 对不带 Content-Length 的 POST 回 411，设备不会。
        /// </summary>
        static void Listen(string option, Func<Req, Reply> handler)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(Options[option]));
            listener.Start();
            Console.WriteLine(option + " " + Options[option]);
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client, handler));
                }
            }) { IsBackground = true }.Start();
        }

        static void Serve(TcpClient client, Func<Req, Reply> handler)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    string[] first = ReadLine(stream).Split(' ');
                    var headers = new NameValueCollection();
                    for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
                    {
                        int colon = line.IndexOf(':');
                        headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                    }
                    if ((headers["Expect"] ?? "").ToLower() == "100-continue")
                    {
                        Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    }
                    var url = new Uri("http://" + (headers["Host"] ?? "127.0.0.1") + first[1]);
                    var req = new Req()
                    {
                        Method = first[0],
                        Path = url.AbsolutePath,
                        Query = HttpUtility.ParseQueryString(url.Query),
                        Headers = headers,
                        Host = url.Authority,
                        ContentType = headers["Content-Type"] ?? "",
                        Body = ReadBody(stream, headers),
                    };
                    Reply reply;
                    try
                    {
                        reply = Common(req) ?? handler(req);
                    }
                    catch (Exception ex)
                    {
                        reply = Reply.Json(new { error = ex.Message }, 500);
                    }
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " :" + url.Port + " " + req.Method + " " + url.PathAndQuery + " -> " + reply.Status);
                    Write(stream, "HTTP/1.1 " + reply.Status + " " + HttpWorkerRequest.GetStatusDescription(reply.Status) + "\r\nContent-Type: " + reply.Type
                        + "\r\nContent-Length: " + reply.Body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(reply.Body, 0, reply.Body.Length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("请求处理失败：" + ex.Message);
                }
            }
        }

        static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return buffer;
        }

        static byte[] ReadBody(Stream stream, NameValueCollection headers)
        {
            if ((headers["Transfer-Encoding"] ?? "").ToLower() != "chunked")
            {
                return ReadExactly(stream, int.Parse(headers["Content-Length"] ?? "0"));
            }
            using (var ms = new MemoryStream())
            {
                for (int size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16); size > 0; size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16))
                {
                    ms.Write(ReadExactly(stream, size), 0, size);
                    ReadLine(stream);
                }
                ReadLine(stream);
                return ms.ToArray();
            }
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 每个端口都有的：图片目录和相机的抓拍上报
        /// </summary>
        static Reply Common(Req req)
        {
            if (req.Path.StartsWith("/pictures/"))
            {
                string file = Path.Combine(PictureDir, Path.GetFileName(req.Path));
                if (!File.Exists(file))
                {
                    return Reply.NotFound();
                }
                return new Reply() { Type = MimeMapping.GetMimeMapping(file), Body = File.ReadAllBytes(file) };
            }
            if (req.Path == "/capture" && req.Method == "POST")
            {
                return Reply.Json(AddCapture(req));
            }
            return null;
        }

        /// <summary>
        /// 抓拍上报：图片放在请求体里（存进图片目录），或 picture= 指定目录里已有的图片；at= 为相机的抓拍时间（UNIX），缺省为现在
        /// </summary>
        static Capture AddCapture(Req req)
        {
            var q = req.Query;
            string picture = q["picture"];
            if (req.Body.Length > 0)
            {
                picture = Guid.NewGuid().ToString("N") + (req.ContentType == "image/png" ? ".png" : ".jpg");
                File.WriteAllBytes(Path.Combine(PictureDir, picture), req.Body);
            }
            else if (string.IsNullOrEmpty(picture) || !File.Exists(Path.Combine(PictureDir, Path.GetFileName(picture))))
            {
                throw new FileNotFoundException("图片不存在：" + picture);
            }
            var c = new Capture()
            {
                Id = Guid.NewGuid().ToString("N"),
                Picture = Path.GetFileName(picture),
                Person = q["person"] ?? Path.GetFileNameWithoutExtension(picture),
                Age = int.Parse(q["age"] ?? "0"),
                Gender = q["gender"] ?? "unknown",
                ShopId = q["shop_id"] ?? "",
                DeviceId = q["device_id"] ?? "",
                FaceScore = double.Parse(q["face_score"] ?? "1", System.Globalization.CultureInfo.InvariantCulture),
                At = FromUnix(q["at"], DateTime.Now),
            };
            lock (Lock)
            {
                Captures.Add(c);
            }
            Ejeton.FaceSeen(c.Person);
            return c;
        }

        /// <summary>
        /// UNIX 时间，秒或毫秒都认
        /// </summary>
        internal static DateTime FromUnix(string value, DateTime empty)
        {
            if (string.IsNullOrEmpty(value))
            {
                return empty;
            }
            long v = long.Parse(value);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (v > 100000000000L ? epoch.AddMilliseconds(v) : epoch.AddSeconds(v)).ToLocalTime();
        }

        internal static long ToUnix(DateTime t)
        {
            return (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// 一段时间里的抓拍
        /// </summary>
        internal static List<Capture> CapturesIn(DateTime from, DateTime to, string shopId, string deviceId)
        {
            lock (Lock)
            {
                return Captures.Where(c => c.At >= from && c.At <= to && c.Matches(shopId, deviceId)).ToList();
            }
        }
    }
}
