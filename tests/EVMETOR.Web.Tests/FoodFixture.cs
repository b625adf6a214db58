// The Food service as the tests join it: WebApiConfig.Register into an in-memory HttpServer, the
// merchant settings file DatabaseInfoMgr reads, and a listener on the merchants' remotePort that
// answers and records the POS assistant calls (HttpClientHelper) the jobs make.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Http;
using EVMETOR.Food.Mobile.Service;
using EVMETOR.Food.Mobile.Service.DataAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVMETOR.Web.Tests
{
    /// <summary>
    /// Tests that name the "Food" collection run one at a time with respect to each other. This
    /// lets them share FoodApp's static state (the settings file, PosCalls, the socket host)
    /// without interleaving.
    /// </summary>
    [CollectionDefinition("Food")]
    public class FoodCollection
    {
    }

    /// <summary>
    /// The static constructor runs once per test process, on first use from any test class. Every
    /// helper blocks until its SQL or HTTP call finishes.
    /// </summary>
    public static class FoodApp
    {
        /// <summary>
        /// STOPPED is written with state false and the MST connection string, so it is present in
        /// the settings but must be refused.
        /// </summary>
        public const string MST = "MST0001", XSK = "XSK0001", STOPPED = "MST0009";
        /// <summary>
        /// Defaults to 1433 when the variable is unset. ConnStr places it after a comma in Data
        /// Source.
        /// </summary>
        public static readonly string SqlPort = Environment.GetEnvironmentVariable("EVMETOR_SQL_PORT") ?? "1433";
        public static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "issmst6", "EvmeTor.Food.bin");
        /// <summary>
        /// 本次运行的后缀：门店、桌台、菜品编号各测试自取且不与上次运行的行冲突
        /// </summary>
        public static readonly string U = (DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 1000000).ToString("000000");
        /// <summary>
        /// Each entry is the unescaped raw URL (path plus query) of one request the listener
        /// received. It is never cleared, so tests look for URLs that carry their own shop, table
        /// or order numbers.
        /// </summary>
        public static readonly ConcurrentQueue<string> PosCalls = new ConcurrentQueue<string>();
        public static readonly int PosPort;
        public static readonly HttpClient Client;
        static readonly object locker = new object();
        static bool socketOpen;

        static FoodApp()
        {
            WebConfigSetup.Ensure();
            // Binding to port 0 lets the OS pick a free port. It is released at once so the
            // HttpListener can claim it, and the same number goes into every merchant's
            // remotePort.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            PosPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var pos = new HttpListener();
            pos.Prefixes.Add("http://*:" + PosPort + "/");
            pos.Start();
            // Requests are served one by one, and each is answered with the body "true".
            // IsBackground lets the process exit while GetContext is still blocked.
            new Thread(() =>
            {
                while (true)
                {
                    var ctx = pos.GetContext();
                    PosCalls.Enqueue(Uri.UnescapeDataString(ctx.Request.RawUrl));
                    var answer = Encoding.UTF8.GetBytes("true");
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();

            // Runs before the HttpServer is built, so the first request already finds the three
            // merchants loaded.
            EnsureMerchants();
            // 商户级的行：扫码点餐已开通、数据库版本
            Sql("EVMETOR_MST", @"INSERT INTO t_sys_boss SELECT 'Wct.State', '1' WHERE NOT EXISTS (SELECT 1 FROM t_sys_boss WHERE Pkey='Wct.State');
INSERT INTO SYS_Parameter SELECT 'system_database_version', '6.0.0' WHERE NOT EXISTS (SELECT 1 FROM SYS_Parameter WHERE vch_parameter='system_database_version');");
            // Same pair for XSK, whose version row is in cybr_sys_parameter under another
            // parameter name.
            Sql("EVMETOR_XSK", @"INSERT INTO t_sys_boss SELECT 'Wct.State', '1' WHERE NOT EXISTS (SELECT 1 FROM t_sys_boss WHERE Pkey='Wct.State');
INSERT INTO cybr_sys_parameter SELECT 'DataBase_Version', '1.0.0' WHERE NOT EXISTS (SELECT 1 FROM cybr_sys_parameter WHERE vch_parameter='DataBase_Version');");
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // Error responses carry the exception text, which StoppedOrUnknownMerchantIsRefused
            // searches for its message.
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            // With HttpServer as the handler, the Web API pipeline runs in memory and nothing
            // listens on 18090. The base address only supplies host and port for relative URLs
            // such as "Shop/Name/...".
            Client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://127.0.0.1:18090/") };
            // Application_Start 的支付轮询：先载入未支付订单
            EvmetorPayOrderUtility.InitCache();
        }

        public static string Id(string name)
        {
            // Example: with U = "004217", Id("S101") gives "S101004217".
            return name + U;
        }

        public static string Merchants(bool base64, params string[] extraKeys)
        {
            // The three fixed entries always come first, then one enabled entry on the MST
            // database per extra key. Merchants(true) is the Base64 of the UTF-8 JSON array; F16
            // passes false and one extra key.
            var list = new JArray(Merchant(MST, "EVMETOR_MST", true), Merchant(XSK, "EVMETOR_XSK", true), Merchant(STOPPED, "EVMETOR_MST", false));
            foreach (var key in extraKeys)
            {
                list.Add(Merchant(key, "EVMETOR_MST", true));
            }
            var json = list.ToString(Formatting.None);
            return base64 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) : json;
        }

        static JObject Merchant(string key, string db, bool state)
        {
            // remotePort points every merchant at this process's listener, so the jobs' POS calls
            // land in PosCalls.
            return new JObject { ["key"] = key, ["connstr"] = ConnStr(db), ["state"] = state, ["remotePort"] = PosPort.ToString() };
        }

        public static string ConnStr(string db)
        {
            return "Data Source=127.0.0.1," + SqlPort + ";Initial Catalog=" + db + ";User ID=sa;Password=sa";
        }

        /// <summary>
        /// 写入商户设置文件（他人改写时重写），并等 DatabaseInfoMgr 载入
        /// </summary>
        public static void EnsureMerchants()
        {
            // Shares locker with OpenSocket and serialises rewrites when test classes start in
            // parallel.
            lock (locker)
            {
                var content = Merchants(true);
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                // Writing only when the content differs avoids triggering a reload when the file
                // already matches.
                if (!File.Exists(SettingsFile) || File.ReadAllText(SettingsFile) != content)
                {
                    File.WriteAllText(SettingsFile, content);
                    // 一次写入可触发多次重读，稍候再用
                    Thread.Sleep(300);
                }
                // Three entries plus a STOPPED entry carrying this process's PosPort show the
                // manager holds this exact list. After F16 there are four entries, so this waits
                // until the rewrite has been reloaded.
                WaitFor(() => DatabaseInfoMgr.Manager.GetAll().Count == 3 && DatabaseInfoMgr.Manager.GetAll().Exists(d => d.Key == STOPPED && d.RemotePort == PosPort.ToString()));
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart, about ten seconds, then one last check whose failure
            // fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// 桌台同步 WebSocket，如 Application_Start 一样打开（一次）
        /// </summary>
        public static int OpenSocket()
        {
            lock (locker)
            {
                // Opens the host only on the first call; later calls just return the port.
                if (!socketOpen)
                {
                    OrderWebSocketHost.Open();
                    socketOpen = true;
                }
            }
            // The socket port is the addressPort app setting plus one, so a setting of 9000 gives
            // 9001. int.Parse throws if the setting is absent.
            return int.Parse(System.Configuration.ConfigurationManager.AppSettings["addressPort"]) + 1;
        }

        /// <summary>
        /// 以参数执行 SQL（args 依次为 @p0, @p1 ...），返回各行
        /// </summary>
        public static List<object[]> Rows(string db, string sql, params object[] args)
        {
            return TestDb.Rows(ConnStr(db), sql, args);
        }

        /// <summary>
        /// 执行 SQL，返回第一行第一列（无行时 null）
        /// </summary>
        public static object Sql(string db, string sql, params object[] args)
        {
            var rows = Rows(db, sql, args);
            // Batches without a SELECT, such as the INSERT helpers, return no rows and so give
            // null.
            return rows.Count == 0 ? null : rows[0][0];
        }

        public static string Query(string mno, string sno, string tno = null, string uuid = null)
        {
            // Values are appended unescaped. Query(MST, "S1") gives
            // "?evmetor_mno=MST0001&evmetor_sno=S1", and tno and uuid are added only when
            // non-null.
            return "?evmetor_mno=" + mno + "&evmetor_sno=" + sno + (tno == null ? "" : "&evmetor_tno=" + tno) + (uuid == null ? "" : "&evmetor_uuid=" + uuid);
        }

        public static HttpResponseMessage Send(string url, object body = null)
        {
            // A null body means GET. Any other body, even an empty anonymous object as ShopCheck
            // and ShopDishes are called with, is serialised to JSON and POSTed.
            var request = body == null ? new HttpRequestMessage(HttpMethod.Get, url)
                : new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            return Client.SendAsync(request).Result;
        }

        /// <summary>
        /// 请求并读出 JSON 应答（要求 2xx）
        /// </summary>
        public static JToken Call(string url, object body = null)
        {
            var response = Send(url, body);
            var text = response.Content.ReadAsStringAsync().Result;
            // On a non-2xx status, the failure message holds the URL, the numeric status and the
            // body.
            Assert.True(response.IsSuccessStatusCode, url + " -> " + (int)response.StatusCode + " " + text);
            return JToken.Parse(text);
        }

        /// <summary>
        /// 一道菜：类别、系列、菜品、门店价格与下发范围（MST 表）
        /// </summary>
        public static void MstDish(string shop, string dish, string name, decimal price, string spec = "")
        {
            // Parameters: @p0 shop, @p1 dish, @p2 name, @p3 spec, @p4 price. Type T1, series E1
            // and the dish row are inserted once only, so a second call for the same dish with
            // another spec adds just price and scope rows. Those two inserts run on every call.
            Sql("EVMETOR_MST", @"INSERT INTO BD_DishType SELECT 'T1', N'热菜' WHERE NOT EXISTS (SELECT 1 FROM BD_DishType WHERE ch_typeno='T1');
INSERT INTO BD_DishSeries SELECT 'E1', N'中餐' WHERE NOT EXISTS (SELECT 1 FROM BD_DishSeries WHERE ch_seriesno='E1');
INSERT INTO BD_Dish SELECT @p1, @p2, 'N', 'N', 'T1', 'E1', 'N', 'N', 'N' WHERE NOT EXISTS (SELECT 1 FROM BD_Dish WHERE ch_dishno=@p1);
INSERT INTO BD_DishPrice VALUES (@p0, @p1, @p3, @p4);
INSERT INTO OM_DishDownloadScope VALUES (@p0, @p1, @p3);", shop, dish, name, spec, price);
        }

        /// <summary>
        /// 门店扫码点餐参数（SYS_Parameter 的 名称_门店号）
        /// </summary>
        public static void MstParam(string shop, string name, string value)
        {
            // Example: ("ScanCodePayWay", "S103004217") stores the key
            // "ScanCodePayWay_S103004217".
            Sql("EVMETOR_MST", "INSERT INTO SYS_Parameter VALUES (@p0, @p1)", name + "_" + shop, value);
        }

        public static FoodOrder Order(string billno, params object[] lines)
        {
            var order = new FoodOrder { billno = billno };
            // Values come in groups of four: item number (also used as name), count as int, price
            // as decimal, and half flag. A trailing incomplete group is dropped, so 8 values give
            // two lines and 7 give one. A wrongly boxed value, such as 2m for the count, throws
            // InvalidCastException.
            for (int i = 0; i + 3 < lines.Length; i += 4)
            {
                order.Details.Add(new FoodLine { itemno = (string)lines[i], item_name = (string)lines[i], ordernum = (int)lines[i + 1], saleprice = (decimal)lines[i + 2], half = (string)lines[i + 3] });
            }
            return order;
        }
    }

    /// <summary>
    /// 手机端提交的订单 JSON
    /// </summary>
    public class FoodOrder
    {
        public string billno;
        /// <summary>
        /// Every order is submitted with this memo unless a test changes it.
        /// </summary>
        public string memo = "少辣";
        public List<FoodLine> Details = new List<FoodLine>();
    }

    public class FoodLine
    {
        public string itemno, item_name, item_spec = "", half;
        public decimal ordernum, saleprice;
    }

    /// <summary>
    /// 以参数执行 SQL（args 依次为 @p0, @p1 ...），返回各行：Food 与 ALBELIX 的测试共用
    /// </summary>
    static class TestDb
    {
        public static List<object[]> Rows(string connStr, string sql, object[] args)
        {
            var rows = new List<object[]>();
            using (var c = new SqlConnection(connStr))
            {
                c.Open();
                var cmd = new SqlCommand(sql, c);
                for (int i = 0; i < args.Length; i++)
                {
                    // Parameters are named by position. A null argument is sent as SQL NULL.
                    cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                }
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        // Copies every column of the current row; NULL columns arrive as
                        // DBNull.Value, not null.
                        r.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }
    }
}
