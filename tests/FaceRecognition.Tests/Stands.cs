// 测试用的收银端部分：设置、生成的人脸图片和安装包、向相机替身报抓拍、操作摄像头窗口
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using FaceRecognition.Model;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FaceRecognition.Tests
{
    static class Stands
    {
        public const string ReadSense = "http://127.0.0.1:8091/";
        public const string Reconova = "http://127.0.0.1:8092/";
        public const string DeepGlint = "http://127.0.0.1:8093/";
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static FaceSettingData Cloud(string url, string shop, string device)
        {
            return new FaceSettingData() { Acc = "13800000000", Pwd = "123456", Url = url, Url2 = url, ShopId = shop, DeviceId = device, TimeSpace = 60, VipGroupId = "vip-" + device, FaceKey = "key-" + device, FaceSecret = "secret" };
        }

        public static FaceManagerEjeton Ejeton(string ip)
        {
            var ej = new FaceManagerEjeton();
            ej.LoadInitDataHandler = names => new Dictionary<string, string>() { { "posId", "01" }, { "branchNo", "0001" }, { "branchName", "一号店" }, { "dbPwd", "db-secret" } };
            ej.LoadSettingHandler = names => new Dictionary<string, string>() { { "ipAddress", ip } };
            ej.SaveSettingHandler = set => { };
            return ej;
        }

        /// <summary>
        /// 一张 640x480 的图：与肤色同亮度的背景上一块带纹理（sharp）或平坦的肤色区域（形状由 rects 组成）
        /// </summary>
        public static byte[] Picture(bool sharp, ImageFormat format, params Rectangle[] rects)
        {
            var rnd = new Random(rects[0].X * 31 + rects[0].Width);
            using (var bmp = new Bitmap(640, 480, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(150, 200, 200));
                    g.FillRectangles(new SolidBrush(Color.FromArgb(224, 172, 140)), rects);
                }
                var bd = bmp.LockBits(new Rectangle(0, 0, 640, 480), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                var px = new byte[bd.Stride * 480];
                Marshal.Copy(bd.Scan0, px, 0, px.Length);
                foreach (var r in rects.Where(r => sharp))
                {
                    for (int y = r.Top; y < r.Bottom; y++)
                    {
                        for (int x = r.Left; x < r.Right; x++)
                        {
                            // 灰度噪声：各通道加同一个值，肤色的 Cb/Cr 不变
                            int d = rnd.Next(-25, 26), o = y * bd.Stride + x * 3;
                            px[o] = (byte)(140 + d);
                            px[o + 1] = (byte)(172 + d);
                            px[o + 2] = (byte)(224 + d);
                        }
                    }
                }
                Marshal.Copy(px, 0, bd.Scan0, px.Length);
                bmp.UnlockBits(bd);
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, format);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// 摄像头替身的画面
        /// </summary>
        public static void Camera(byte[] picture)
        {
            string path = Path.Combine(Path.GetTempPath(), "frtests-camera-" + NewId() + ".png");
            File.WriteAllBytes(path, picture);
            Environment.SetEnvironmentVariable("RSFACE_CAMERA_PICTURE", path);
        }

        /// <summary>
        /// 相机报一次抓拍（图片在请求体里），返回替身记下的抓拍
        /// </summary>
        public static JObject Capture(string port, string shop, string device, string person, string extra = "")
        {
            using (var wc = new WebClient())
            {
                wc.Headers["Content-Type"] = "image/jpeg";
                string url = "http://127.0.0.1:" + port + "/capture?shop_id=" + shop + "&device_id=" + device + "&person=" + person + extra;
                return JObject.Parse(Encoding.UTF8.GetString(wc.UploadData(url, Picture(true, ImageFormat.Jpeg, new Rectangle(200, 120, 150, 180)))));
            }
        }

        public static string PictureUrl(string port, JObject capture)
        {
            return "http://127.0.0.1:" + port + "/pictures/" + (string)capture["Picture"];
        }

        public static JObject Get(string url)
        {
            using (var wc = new WebClient())
            {
                return JObject.Parse(Encoding.UTF8.GetString(wc.DownloadData(url)));
            }
        }

        /// <summary>
        /// 一个只含二进制 AndroidManifest.xml（android:versionName）的安装包
        /// </summary>
        public static string Apk(string version)
        {
            string[] pool = { "versionName", "android", "http://schemas.android.com/apk/res/android", "manifest", version };
            var strings = new MemoryStream();
            var offsets = new List<int>();
            foreach (string s in pool)
            {
                offsets.Add((int)strings.Length);
                var w = new BinaryWriter(strings);
                w.Write((ushort)s.Length);
                w.Write(Encoding.Unicode.GetBytes(s + "\0"));
            }
            while (strings.Length % 4 != 0)
            {
                strings.WriteByte(0);
            }
            var body = new MemoryStream();
            var b = new BinaryWriter(body);
            int poolSize = 28 + pool.Length * 4 + (int)strings.Length;
            b.Write((ushort)0x0001); b.Write((ushort)28); b.Write(poolSize); b.Write(pool.Length); b.Write(0); b.Write(0); b.Write(28 + pool.Length * 4); b.Write(0);
            offsets.ForEach(b.Write);
            b.Write(strings.ToArray());
            b.Write((ushort)0x0100); b.Write((ushort)16); b.Write(24); b.Write(1); b.Write(-1); b.Write(1); b.Write(2);
            b.Write((ushort)0x0102); b.Write((ushort)16); b.Write(56); b.Write(1); b.Write(-1); b.Write(-1); b.Write(3);
            b.Write((ushort)20); b.Write((ushort)20); b.Write((ushort)1); b.Write((ushort)0); b.Write((ushort)0); b.Write((ushort)0);
            b.Write(2); b.Write(0); b.Write(4); b.Write((ushort)8); b.Write((byte)0); b.Write((byte)0x03); b.Write(4);
            b.Write((ushort)0x0103); b.Write((ushort)16); b.Write(24); b.Write(1); b.Write(-1); b.Write(-1); b.Write(3);
            b.Write((ushort)0x0101); b.Write((ushort)16); b.Write(24); b.Write(1); b.Write(-1); b.Write(1); b.Write(2);
            string path = Path.Combine(Path.GetTempPath(), "frtests-" + version + "-" + NewId() + ".apk");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var entry = new BinaryWriter(zip.CreateEntry("AndroidManifest.xml").Open()))
            {
                entry.Write((ushort)0x0003); entry.Write((ushort)8); entry.Write(8 + (int)body.Length);
                entry.Write(body.ToArray());
            }
            return path;
        }

        /// <summary>
        /// 打开摄像头窗口；after 毫秒后在窗口上按 button（收银员的操作），40 秒后仍开着就按关闭
        /// </summary>
        public static FaceData OnScreen(Func<FaceData> open, int after, string button)
        {
            var steps = new List<Timer>();
            foreach (var step in new[] { Tuple.Create(after, button), Tuple.Create(40000, "btnCancel") })
            {
                var timer = new Timer() { Interval = step.Item1 };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Name == "FrmMicroFace").ToList())
                    {
                        ((Button)f.Controls.Find(step.Item2, true)[0]).PerformClick();
                    }
                };
                timer.Start();
                steps.Add(timer);
            }
            try
            {
                return open();
            }
            finally
            {
                steps.ForEach(t => t.Dispose());
            }
        }

        /// <summary>
        /// 摄像头窗口存下的抓拍人脸（识别一次存一张）
        /// </summary>
        public static string[] Crops()
        {
            string dir = Path.Combine(Dir, "MicroFaceLog");
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.jpg", SearchOption.AllDirectories) : new string[0];
        }

        public static void ClearCrops()
        {
            foreach (string f in Crops())
            {
                File.Delete(f);
            }
        }
    }
}
