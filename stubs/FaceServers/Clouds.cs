// 替身：ReadSense（含 v1 接口）、Reconova、DeepGlint 三朵人脸云和 Orion 相机（局域网相机，端口 11181）。
// 账号密码来自启动参数；事件来自相机报来的抓拍（/capture），会员来自各云收到的注册。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FaceServers
{
    /// <summary>
    /// 云上注册的会员
    /// </summary>
    class Member
    {
        public string Cloud;
        public string PersonId;
        public string Name;
        public string PictureUrl;
        public string Group;
    }

    static class Clouds
    {
        static readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, string[]> dgKeys = new Dictionary<string, string[]>();
        static readonly List<Member> members = new List<Member>();
        static JObject orionAccount;

        static bool SignIn(string account, string password)
        {
            return account == Program.Options["account"] && password == Program.Options["password"];
        }

        static string Issue(string cloud)
        {
            string token = Guid.NewGuid().ToString("N");
            lock (Program.Lock)
            {
                tokens[cloud + token] = DateTime.Now.AddSeconds(int.Parse(Program.Options["token-ttl"]));
            }
            return token;
        }

        static bool Valid(string cloud, string token)
        {
            DateTime until;
            lock (Program.Lock)
            {
                return tokens.TryGetValue(cloud + token, out until) && until > DateTime.Now;
            }
        }

        static Member Register(string cloud, string name, string pictureUrl, string group)
        {
            var m = new Member() { Cloud = cloud, PersonId = Guid.NewGuid().ToString("N"), Name = name, PictureUrl = pictureUrl, Group = group };
            lock (Program.Lock)
            {
                members.Add(m);
            }
            return m;
        }

        /// <summary>
        /// 抓拍的人：这朵云上用这张图注册过的会员，否则是抓拍报来的人
        /// </summary>
        static string PersonOf(string cloud, Capture c)
        {
            lock (Program.Lock)
            {
                var m = members.LastOrDefault(x => x.Cloud == cloud && x.PictureUrl != null && x.PictureUrl.Substring(x.PictureUrl.LastIndexOf('/') + 1) == c.Picture);
                return m == null ? c.Person : m.PersonId;
            }
        }

        static JToken Get(JObject j, string name)
        {
            return j.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        internal static Reply ReadSense(Req req)
        {
            string path = req.Path.StartsWith("/v1/") ? req.Path.Substring(3) : req.Path;
            if (path == "/admins/sign_in" && req.Method == "POST")
            {
                var admin = req.Json["admin"];
                if (admin == null || !SignIn((string)admin["phone"], (string)admin["password"]))
                {
                    return Reply.Unauthorized();
                }
                return Reply.Json(new { auth_token = Issue("readsense"), phone = (string)admin["phone"] });
            }
            string auth = req.Headers["authorization"] ?? "";
            if (!Valid("readsense", auth.StartsWith("Bearer ") ? auth.Substring(7) : auth))
            {
                return Reply.Unauthorized();
            }
            if (path == "/company/events" && req.Method == "GET")
            {
                var q = req.Query;
                // 抓拍都是进店事件
                var list = Program.CapturesIn(Program.FromUnix(q["from_date"], DateTime.MinValue), Program.FromUnix(q["to_date"], DateTime.MaxValue), q["shop_id"], q["device_id"]);
                if (q["return_by"] == "count")
                {
                    return Reply.Text(list.Count.ToString());
                }
                if (q["group_by"] == "age")
                {
                    return Reply.Json(list.GroupBy(c => c.Age).OrderBy(g => g.Key).Select(g => new { age = g.Key, count = g.Count() }));
                }
                if (q["group_by"] == "gender")
                {
                    return Reply.Json(new
                    {
                        male = list.Count(c => c.Gender == "male"),
                        female = list.Count(c => c.Gender == "female"),
                        no_face = list.Count(c => c.Gender == "no_face"),
                        unknown = list.Count(c => c.Gender != "male" && c.Gender != "female" && c.Gender != "no_face"),
                    });
                }
                var ordered = q["sort_by"] == "desc" ? list.OrderByDescending(c => c.At) : list.OrderBy(c => c.At);
                return Reply.Json(ordered.Select(c => new
                {
                    id = c.Id,
                    person_id = PersonOf("readsense", c),
                    age = c.Age,
                    gender = c.Gender,
                    event_type = "in",
                    shop_id = c.ShopId,
                    device_id = c.DeviceId,
                    capture_at = Program.ToUnix(c.At),
                    original_face = new { url = req.PictureUrl(c.Picture) },
                    first_face = new { url = req.PictureUrl(c.Picture), face_score = c.FaceScore, age = c.Age },
                }));
            }
            if (path == "/company/customers" && req.Method == "POST")
            {
                var f = req.Form;
                var m = Register("readsense", f["customer[name]"], f["customer[avatar_url]"], f["customer[customer_group_id]"]);
                return Reply.Json(new { person_id = m.PersonId, name = m.Name, customer_group_id = m.Group, avatar = new { url = m.PictureUrl } });
            }
            return Reply.NotFound();
        }

        internal static Reply Reconova(Req req)
        {
            var f = req.Form;
            if (req.Path == "/api/v4/userAppAction!login.action")
            {
                if (!SignIn(f["phoneNo"], f["password"]))
                {
                    return Reply.Unauthorized();
                }
                return Reply.Json(new { code = 0, message = "登录成功", data = new { token = Issue("reconova") } });
            }
            if (!Valid("reconova", req.Headers["Authorization"]))
            {
                return Reply.Unauthorized();
            }
            if (req.Path == "/api/v4/snapAppAction!getSnapList.action")
            {
                // 签名：参数按名字排序后的 MD5（小写）
                string sign = "date=" + f["date"] + "&equipmentno=" + f["equipmentno"] + "&id=" + f["id"] + "&password=" + f["password"]
                    + "&phoneNo=" + f["phoneNo"] + "&type=" + f["type"] + "&vi=" + f["vi"];
                string md5;
                using (var hash = MD5.Create())
                {
                    md5 = string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(sign)).Select(b => b.ToString("x2")));
                }
                if (!SignIn(f["phoneNo"], f["password"]) || md5 != (f["key"] ?? "").ToLower())
                {
                    return Reply.Json(new { code = 1, message = "签名错误", data = new object[0] });
                }
                DateTime day = DateTime.ParseExact(f["date"], "yyyy-MM-dd", null);
                var list = Program.CapturesIn(day, day.AddDays(1).AddTicks(-1), null, f["equipmentno"]);
                return Reply.Json(new
                {
                    code = 0,
                    message = "成功",
                    data = list.OrderBy(c => c.At).Select(c => new { msgid = c.Person, faceFrame = "/pictures/" + c.Picture, age = c.Age, gender = c.Gender, snapTime = c.At.ToString("yyyy-MM-dd HH:mm:ss") }),
                });
            }
            return Reply.NotFound();
        }

        internal static Reply DeepGlint(Req req)
        {
            if (req.Path == "/login" && req.Method == "POST")
            {
                var j = req.Json;
                if (!SignIn((string)Get(j, "account"), (string)Get(j, "password")))
                {
                    return Reply.Unauthorized();
                }
                string authkey = Issue("deepglint");
                var keys = new string[] { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
                lock (Program.Lock)
                {
                    dgKeys[authkey] = keys;
                }
                return Reply.Json(new { Code = 0, Msg = "成功", Data = new { access_key = keys[0], secret_key = keys[1], authkey } });
            }
            string[] issued;
            lock (Program.Lock)
            {
                dgKeys.TryGetValue(req.Headers["authkey"] ?? "", out issued);
            }
            if (issued == null || !Valid("deepglint", req.Headers["authkey"]) || issued[0] != req.Headers["access_key"] || issued[1] != req.Headers["secret_key"])
            {
                return Reply.Unauthorized();
            }
            if (req.Path == "/data/face/list" && req.Method == "POST")
            {
                var j = req.Json;
                var list = Program.CapturesIn(Program.FromUnix((string)Get(j, "StartTime"), DateTime.MinValue), Program.FromUnix((string)Get(j, "EndTime"), DateTime.MaxValue), null, null);
                return Reply.Json(new
                {
                    Code = 0,
                    Msg = "成功",
                    Data = new
                    {
                        CaptureFaces = list.OrderByDescending(c => c.At).Select(c => new { PersonID = PersonOf("deepglint", c), ImageUrl = req.PictureUrl(c.Picture), Age = c.Age, Gender = c.Gender, CaptureTime = Program.ToUnix(c.At) * 1000 }),
                    },
                });
            }
            if (req.Path == "/register/add" && req.Method == "POST")
            {
                var j = req.Json;
                var images = Get(j, "Images") as JArray;
                var image = images == null || images.Count == 0 ? null : (JObject)images[0];
                var m = Register("deepglint", (string)Get(j, "Name"), image == null ? null : (string)Get(image, "URL"), (string)Get(j, "RepoID"));
                return Reply.Json(new { Code = 0, Msg = "成功", Data = new { PersonID = m.PersonId, RepoID = m.Group } });
            }
            return Reply.NotFound();
        }

        internal static Reply Orion(Req req)
        {
            lock (Program.Lock)
            {
                switch (req.Path)
                {
                    case "/getDeviceVersion":
                        return Reply.Json(new { status = "ok", device_version = Program.Options["orion-version"] });
                    case "/getOrionState":
                        return Reply.Json(new { status = "ok", orion_state = orionAccount == null ? "false" : "true" });
                    case "/setOrionAccount":
                        var j = req.Json;
                        if (string.IsNullOrEmpty((string)j["app_key"]) || string.IsNullOrEmpty((string)j["app_secret"]))
                        {
                            return Reply.Json(new { status = "fail", message = "app_key 或 app_secret 为空" });
                        }
                        orionAccount = j;
                        return Reply.Json(new { status = "ok", app_key = (string)j["app_key"], proxy_ip = (string)j["proxy_ip"], proxy_port = (int?)j["proxy_port"] });
                }
            }
            return Reply.NotFound();
        }
    }
}
