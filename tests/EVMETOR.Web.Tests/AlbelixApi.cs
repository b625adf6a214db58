/*
 * Shared base for integration tests against the ALBELIX database. The static constructor registers
 * the program's own Web API routes once and puts them behind one in-memory HttpClient. Each test
 * seeds its own rows through Exec, Item and Branch, signs in with SignIn, then calls actions
 * through Post or PostOk. Dispose clears the ambient context between tests. Every derived class
 * joins the "Albelix" collection.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.SessionState;
using EVMETOR.ESHOP5.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVMETOR.Web.Tests
{
    /// <summary>
    /// A marker with no fixture. xUnit runs tests in one collection one after another, so tests
    /// never overlap while HttpContext.Current and shared rows are in use.
    /// </summary>
    [CollectionDefinition("Albelix")]
    public class AlbelixCollection
    {
    }

    /// <summary>
    /// ALBELIX 测试的公共部分：程序自己的路由（WebApiConfig.Register）进内存 HttpServer，
    /// 每个测试在 ALBELIX 库插入自己的行；登录操作员按程序读取的方式放进会话 "Gvar"。
    /// 请求同步完成，控制器在测试线程上读到 HttpContext.Current。
    /// </summary>
    [Collection("Albelix")]
    public abstract class AlbelixTest : IDisposable
    {
        /// <summary>
        /// One client for every test in the run, built once in the static constructor and never
        /// disposed.
        /// </summary>
        static readonly HttpClient Client;

        /// <summary>本次运行的唯一后缀，使重复运行时的单号、编码互不相撞</summary>
        protected static readonly string U = (DateTime.UtcNow.Ticks / 10000 % 100000000).ToString("00000000");

        /// <summary>
        /// Put into GlobalVar by SignIn. Tests compare stored operator columns (oper, oper_id,
        /// start_oper_id, confirm_man) against this value.
        /// </summary>
        protected const string OperId = "9001";

        static AlbelixTest()
        {
            WebConfigSetup.Ensure();

            var config = new HttpConfiguration();
            EVMETOR.WebApiConfig.Register(config);
            // Server exceptions come back in the response body, so the assertion message in Post
            // shows the real error text.
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            // HttpServer acts as the message handler, so requests never reach the network.
            // BaseAddress lets Post pass relative "api/..." paths.
            Client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
        }

        /// <summary>以操作员 OperId 登录机构 branchNo（会话中 doOnlineTime 未设，许可门在线检查一分钟内不发生）</summary>
        protected HttpSessionState SignIn(string branchNo)
        {
            // A bare request with no file path and no query string, used only to carry a session.
            var context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            // Positional arguments: a fresh session id, empty items, a 20-minute timeout, marked
            // as new, cookie mode, InProc, and not read-only, so controllers can write to it.
            var session = new HttpSessionStateContainer(Guid.NewGuid().ToString(), new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            // Without this step, context.Session would be null and the "Gvar" assignment below
            // would fail.
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            context.Session["Gvar"] = new GlobalVar
            {
                OperGuid = Guid.NewGuid().ToString(),
                OperId = OperId,
                OperName = "测试员",
                LoginBranchNo = branchNo,
                BranchName = "机构" + branchNo,
                BranchTradeType = "0"
            };
            // A later SignIn in the same test replaces this context, which is how a test switches
            // branch or operator.
            HttpContext.Current = context;
            return context.Session;
        }

        public void Dispose()
        {
            // Leaves the next test with no signed-in operator. The licence gate test relies on
            // this for its first, anonymous call.
            HttpContext.Current = null;
        }

        protected static JObject Post(string controllerAction, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // Blocking on Result keeps the whole request on the test thread.
            var response = Client.PostAsync("api/" + controllerAction, content).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            // Only HTTP failures stop here. Business refusals arrive with a success status and
            // State false, and callers check those themselves.
            Assert.True(response.IsSuccessStatusCode, text);
            return JObject.Parse(text);
        }

        /// <summary>Post 并要求 State 为 true，返回 Data</summary>
        protected static JToken PostOk(string controllerAction, object body)
        {
            var result = Post(controllerAction, body);
            Assert.True((bool)result["State"], (string)result["Msg"]);
            return result["Data"];
        }

        /// <summary>执行带参数 @p0、@p1… 的 SQL</summary>
        protected static void Exec(string sql, params object[] args)
        {
            TestDb.Rows(ConfigurationManager.ConnectionStrings["ALBELIX"].ConnectionString, sql, args);
        }

        protected static object Scalar(string sql, params object[] args)
        {
            var rows = TestDb.Rows(ConfigurationManager.ConnectionStrings["ALBELIX"].ConnectionString, sql, args);
            // Returns null both when no row matches and when the value is DB NULL. Tests use this
            // to assert that a row was deleted or a column was left unset.
            return rows.Count == 0 || rows[0][0] == DBNull.Value ? null : rows[0][0];
        }

        protected static void Item(string itemNo, string name, decimal price, string clsNo = null, string combineSta = null)
        {
            // The unit is fixed. clsNo and combineSta may be null; Recipe passes "0" for products
            // and "9" for raw materials.
            Exec("INSERT INTO t_bd_item_info (item_no, item_name, item_clsno, unit_no, price, combine_sta) VALUES (@p0, @p1, @p2, N'个', @p3, @p4)",
                itemNo, name, clsNo, price, combineSta);
        }

        protected static void Branch(string branchNo, string tradeType)
        {
            // The name "机构" + branchNo is what the sort-goods test expects back as branch_name.
            Exec("INSERT INTO t_bd_branch_info (branch_no, branch_name, trade_type) VALUES (@p0, @p1, @p2)", branchNo, "机构" + branchNo, tradeType);
        }
    }
}
