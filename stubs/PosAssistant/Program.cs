// 替身：门店 POS 助手（店内电脑上的扫码点餐助手）。扫码点餐服务经 HttpClientHelper 在商户的 remotePort 上调用它：
// 门店在线检查、下单通知、结账通知、呼叫买单。本替身记下每次调用并接受。
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PosAssistant
{
    class Program
    {
        static readonly string[] ACTIONS = { "CheckShop", "OrderConfirm", "OrderFinish", "CallPay" };

        static int Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port")
                {
                    int.TryParse(args[i + 1], out port);
                }
            }
            if (port <= 0)
            {
                Console.Error.WriteLine("用法: PosAssistant.exe --port <端口>");
                return 1;
            }

            var listener = new HttpListener();
            // 扫码点餐服务以 localhost 或门店助手地址（127.0.0.1）访问
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("POS 助手替身监听 http://127.0.0.1:{0}/", port);

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}", DateTime.Now, request.HttpMethod, request.RawUrl, body);

                // 四个接口 GET /{接口}?参数：门店在线检查、下单通知、结账通知、呼叫买单；其余路径 404
                var action = request.Url.AbsolutePath.Trim('/');
                var known = Array.IndexOf(ACTIONS, action) >= 0;
                var answer = Encoding.UTF8.GetBytes(known ? "{\"Success\":true}" : "{\"Success\":false,\"Message\":\"未知接口\"}");
                context.Response.StatusCode = known ? 200 : 404;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
