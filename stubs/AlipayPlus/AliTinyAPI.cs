// Stand-in for the Alipay Dragonfly terminal behind AliTinyAPI (the serial DLL): takes the till's commands and
// answers through the callback, as the terminal does once the guest has been seen. The guest in front of the
// terminal is described by the file dragonfly.ini beside the program (buyerId=..., phoneNo=...); with no guest
// there the terminal answers identification with status "1".
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlipayPlus.Model
{
    public static class AliTinyAPI
    {
        /// <summary>
        /// 蜻蜓消息回调
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallbackDelegate(int tinyCmdType, StringBuilder info);

        /// <summary>
        /// 回调委托（静态保存，防止被回收）
        /// </summary>
        public static CallbackDelegate pCbDragonfly;

        private static CallbackDelegate _callback;

        /// <summary>
        /// 设置蜻蜓消息回调
        /// </summary>
        public static int SetDragonflyCallback(CallbackDelegate callback)
        {
            _callback = callback;
            return 0;
        }

        /// <summary>
        /// 异步发送到串口：cmdType 100为业务请求（JSON），5为取消。返回0表示已发出
        /// </summary>
        public static int AsyncSend2Com(int cmdType, string data)
        {
            CallbackDelegate callback = _callback;
            if (callback == null)
            {
                return -1;
            }
            string reply;
            if (cmdType == 100)
            {
                JObject req;
                try
                {
                    req = JObject.Parse(data);
                }
                catch (JsonException)
                {
                    return -2;
                }
                string method = (string)req.SelectToken("content.method");
                if (string.IsNullOrEmpty(method))
                {
                    return -2;
                }
                reply = Answer(method);
            }
            else if (cmdType == 5)
            {
                reply = Reply("cancel", "0", null);
            }
            else
            {
                return -3;
            }
            ThreadPool.QueueUserWorkItem(o =>
            {
                //终端处理需要一点时间
                Thread.Sleep(300);
                callback(cmdType, new StringBuilder(reply));
            });
            return 0;
        }

        private static string Answer(string method)
        {
            Dictionary<string, string> guest = ReadGuest();
            string buyerId;
            string phoneNo;
            guest.TryGetValue("buyerId", out buyerId);
            guest.TryGetValue("phoneNo", out phoneNo);
            switch (method)
            {
                case "vip/identify":
                    if (string.IsNullOrEmpty(buyerId))
                    {
                        return Reply(method, "1", null);
                    }
                    return Reply(method, "0", new DragonflyRefData() { buyerId = buyerId });
                case "pay/identify":
                    if (string.IsNullOrEmpty(buyerId))
                    {
                        return Reply(method, "1", null);
                    }
                    return Reply(method, "0", new DragonflyRefData() { buyerId = buyerId, barCode = NewBarCode() });
                case "phonequery/open":
                    if (string.IsNullOrEmpty(phoneNo))
                    {
                        return Reply(method, "1", null);
                    }
                    return Reply(method, "0", new DragonflyRefData() { phoneNo = phoneNo });
                default:
                    return Reply(method, "0", null);
            }
        }

        private static string Reply(string method, string status, DragonflyRefData data)
        {
            DragonflyRefModel model = new DragonflyRefModel();
            model.content = new DragonflyRefContent() { method = method, status = status, data = data };
            return JsonConvert.SerializeObject(model);
        }

        /// <summary>
        /// 新的付款码：28开头的18位数字
        /// </summary>
        private static string NewBarCode()
        {
            byte[] buf = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buf);
            }
            ulong n = BitConverter.ToUInt64(buf, 0) % 10000000000000000UL;
            return "28" + n.ToString("D16");
        }

        private static Dictionary<string, string> ReadGuest()
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dragonfly.ini");
            if (!File.Exists(path))
            {
                return dic;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    dic[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            return dic;
        }
    }
}
