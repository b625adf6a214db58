using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web;

namespace EVMETOR.Web.Tests
{
    /// <summary>
    /// xunit -noappdomain 时配置取自运行器的 exe.config，且 System.Web 一经使用便把配置系统换成读应用根 web.config 的那一套：
    /// 先让 System.Web 完成初始化（只在一个线程上，其静态构造相互等待），再把 Mono 的客户端配置系统指回本测试程序集的配置
    /// </summary>
    static class WebConfigSetup
    {
        static readonly object locker = new object();
        static bool done;

        public static void Ensure()
        {
            // The lock and the flag make this run once per process, even when test classes start
            // on several threads.
            lock (locker)
            {
                if (done) return;
                // Building an HttpContext and calling UrlEncode forces System.Web's setup now,
                // before the configuration system is replaced below.
                new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
                HttpUtility.UrlEncode("a b");
                // These non-public member names must match the Mono runtime exactly, or
                // GetProperty and GetField return null.
                var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
                // This must be set before the new ClientConfigurationSystem is created, which
                // reads it.
                setup.ConfigurationFile = typeof(WebConfigSetup).Assembly.Location + ".config";
                var manager = typeof(ConfigurationManager);
                manager.GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, Activator.CreateInstance(manager.Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true));
                done = true;
            }
        }
    }
}
