// 替身：Ejeton 人脸终端（局域网 HTTP，端口 8090）。请求和应答体是 AES-256-CBC 加密后的 Base64
// （密钥 = SHA256(密钥串按 UTF-8 补空格到 32 字节)，向量 16 个 0，PKCS7），只有 /sys/update 收 APK 原始字节、回明文。
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FaceServers
{
    static class Ejeton
    {
        static readonly object Lock = new object();
        static string apkVersion;
        static readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        static JToken items;
        static JToken vip;
        static readonly List<JToken> coupons = new List<JToken>();
        static readonly List<JToken> recharges = new List<JToken>();
        static bool faceDisabled;
        static string vipChannel;
        static bool vipWaiting;
        static string vipOpenId;
        static string payChannel;
        static int payMode;
        static bool payWaiting;
        static string payOpenId;
        static string faceCode;

        static string ApkPath
        {
            get { return Path.Combine(Program.Options["data"], "ejeton", "timelypay.apk"); }
        }

        /// <summary>
        /// 已装的 APK 版本：目录里有装过的包就读它，否则是出厂版本
        /// </summary>
        internal static void Load()
        {
            apkVersion = File.Exists(ApkPath) ? ApkVersion(File.ReadAllBytes(ApkPath)) : Program.Options["apk-version"];
        }

        /// <summary>
        /// 终端前出现一张脸：正在识别会员或刷脸支付时，识别就此完成
        /// </summary>
        internal static void FaceSeen(string openId)
        {
            lock (Lock)
            {
                if (vipWaiting)
                {
                    vipOpenId = openId;
                    vipWaiting = false;
                }
                if (payWaiting)
                {
                    payOpenId = openId;
                    faceCode = Guid.NewGuid().ToString("N");
                    payWaiting = false;
                }
            }
        }

        internal static Reply Handle(Req req)
        {
            if (req.Path == "/sys/update")
            {
                string version = ApkVersion(req.Body);
                if (version == null)
                {
                    return Reply.Json(Ref("1", "安装包无效"));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ApkPath));
                File.WriteAllBytes(ApkPath, req.Body);
                lock (Lock)
                {
                    apkVersion = version;
                }
                var ret = Ref("0", "升级成功");
                ret["app_version"] = version;
                return Reply.Json(ret);
            }
            if (req.Path == "/screen")
            {
                lock (Lock)
                {
                    return Reply.Json(new { app_version = apkVersion, settings, items, vip, coupons, recharges, face_disabled = faceDisabled, vip_channel = vipChannel, pay_channel = payChannel, pay_mode = payMode });
                }
            }

            JToken data;
            try
            {
                var jo = JObject.Parse(Decrypt(req.Text.Trim()));
                data = jo.GetValue("data", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                return Reply.Text("请求体解密失败：" + ex.Message, 400);
            }
            JObject answer = Answer(req.Path, data);
            if (answer == null)
            {
                return Reply.NotFound();
            }
            return new Reply() { Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(Encrypt(answer.ToString(Formatting.None))) };
        }

        static JObject Answer(string path, JToken data)
        {
            lock (Lock)
            {
                switch (path)
                {
                    case "/sys/init":
                        foreach (var item in data ?? new JArray())
                        {
                            settings[(string)item["id"]] = (string)item["setValue"];
                        }
                        var init = Ref("0", "初始化成功");
                        init["app_version"] = apkVersion;
                        return init;
                    case "/sys/clear":
                        items = null;
                        vip = null;
                        coupons.Clear();
                        recharges.Clear();
                        vipWaiting = payWaiting = false;
                        vipOpenId = payOpenId = faceCode = null;
                        return Ref("0", "清理成功");
                    case "/sys/clear/list":
                        items = null;
                        return Ref("0", "清明细成功");
                    case "/sys/clear/vip":
                        vip = null;
                        vipWaiting = false;
                        vipOpenId = null;
                        return Ref("0", "清会员成功");
                    case "/sys/face/disable":
                        faceDisabled = true;
                        payWaiting = false;
                        return Ref("0", "刷脸已置灰");
                    case "/sys/face/clean":
                        payWaiting = false;
                        payOpenId = faceCode = null;
                        return Ref("0", "付款码已重置");
                    case "/item/commit":
                        items = data;
                        return Ref("0", "成功");
                    case "/vip/identify":
                        vipChannel = (string)data?["spay_channel"];
                        vipOpenId = null;
                        vipWaiting = true;
                        return Ref("0", "请刷脸");
                    case "/vip/query":
                        if (vipOpenId != null)
                        {
                            var vq = Ref("0", "识别成功");
                            vq["openId"] = vipOpenId;
                            return vq;
                        }
                        return vipWaiting ? Ref("1", "识别中") : Ref("2", "未在识别");
                    case "/vip/commit":
                        vip = data;
                        return Ref("0", "成功");
                    case "/vip/recharge":
                        recharges.Add(data);
                        return Ref("0", "成功");
                    case "/pay/coupon":
                        coupons.Add(data);
                        return Ref("0", "成功");
                    case "/pay/identify":
                        payMode = (int?)data?["face_enable"] ?? 1;
                        payChannel = (string)data?["spay_channel"];
                        faceDisabled = false;
                        payOpenId = faceCode = null;
                        payWaiting = true;
                        return Ref("0", "请刷脸");
                    case "/pay/query":
                        if (faceCode != null)
                        {
                            var pq = Ref("0", "刷脸成功");
                            pq["openId"] = payOpenId;
                            pq["face_code"] = faceCode;
                            return pq;
                        }
                        return payWaiting ? Ref("1", "刷脸中") : Ref("2", "未在刷脸");
                }
            }
            return null;
        }

        static JObject Ref(string code, string message)
        {
            return new JObject() { ["code"] = code, ["message"] = message };
        }

        static ICryptoTransform Transform(bool encrypt)
        {
            byte[] keys = new byte[32];
            Array.Copy(Encoding.UTF8.GetBytes(Program.Options["aes-key"].PadRight(32, ' ')), keys, 32);
            using (var sha256 = SHA256.Create())
            {
                keys = sha256.ComputeHash(keys);
            }
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return encrypt ? aes.CreateEncryptor(keys, new byte[16]) : aes.CreateDecryptor(keys, new byte[16]);
        }

        internal static string Encrypt(string text)
        {
            byte[] input = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(Transform(true).TransformFinalBlock(input, 0, input.Length));
        }

        internal static string Decrypt(string base64)
        {
            byte[] input = Convert.FromBase64String(base64);
            return Encoding.UTF8.GetString(Transform(false).TransformFinalBlock(input, 0, input.Length)).TrimEnd('\0');
        }

        /// <summary>
        /// APK 里二进制 AndroidManifest.xml 的 android:versionName；读不出时为 null
        /// </summary>
        internal static string ApkVersion(byte[] apk)
        {
            byte[] x;
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(apk)))
                using (var ms = new MemoryStream())
                {
                    zip.GetEntry("AndroidManifest.xml").Open().CopyTo(ms);
                    x = ms.ToArray();
                }
            }
            catch
            {
                return null;
            }
            string[] pool = null;
            for (int p = BitConverter.ToUInt16(x, 2); p + 8 <= x.Length; p += BitConverter.ToInt32(x, p + 4))
            {
                int type = BitConverter.ToUInt16(x, p), head = BitConverter.ToUInt16(x, p + 2);
                if (type == 0x0001)
                {
                    // 字符串池
                    pool = new string[BitConverter.ToInt32(x, p + 8)];
                    bool utf8 = (BitConverter.ToInt32(x, p + 16) & 0x100) != 0;
                    int start = p + BitConverter.ToInt32(x, p + 20);
                    for (int i = 0; i < pool.Length; i++)
                    {
                        int s = start + BitConverter.ToInt32(x, p + head + i * 4);
                        if (utf8)
                        {
                            s += (x[s] & 0x80) != 0 ? 2 : 1;
                            int n = x[s] & 0x7F;
                            if ((x[s] & 0x80) != 0)
                            {
                                n = (n << 8) | x[++s];
                            }
                            pool[i] = Encoding.UTF8.GetString(x, s + 1, n);
                        }
                        else
                        {
                            int n = BitConverter.ToUInt16(x, s);
                            if ((n & 0x8000) != 0)
                            {
                                n = ((n & 0x7FFF) << 16) | BitConverter.ToUInt16(x, s + 2);
                                s += 2;
                            }
                            pool[i] = Encoding.Unicode.GetString(x, s + 2, n * 2);
                        }
                    }
                }
                else if (type == 0x0102 && pool != null)
                {
                    // 元素开始：逐个看属性
                    int ext = p + head;
                    int attrStart = BitConverter.ToUInt16(x, ext + 8), attrSize = BitConverter.ToUInt16(x, ext + 10), count = BitConverter.ToUInt16(x, ext + 12);
                    for (int i = 0; i < count; i++)
                    {
                        int a = ext + attrStart + i * attrSize;
                        if (pool[BitConverter.ToInt32(x, a + 4)] != "versionName")
                        {
                            continue;
                        }
                        int raw = BitConverter.ToInt32(x, a + 8);
                        return raw >= 0 ? pool[raw] : x[a + 15] == 0x03 ? pool[BitConverter.ToInt32(x, a + 16)] : BitConverter.ToInt32(x, a + 16).ToString();
                    }
                }
            }
            return null;
        }
    }
}
