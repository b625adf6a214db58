// 人脸库的例子：扮演收银程序。给设备管理类提供设置，调用 Ejeton、蜻蜓终端和各人脸平台的功能，打开摄像头窗口（识别、登记），
// 显示一个圆角按钮。先启动替身 stubs/FaceServers；--all 依次运行全部功能，结果打印到控制台后退出。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using FaceRecognition.Model;
using FaceRecognition.Model.WXFrog;

namespace FaceRecognition.Example
{
    /// <summary>
    /// Form that plays a cashier program. A top bar of buttons runs each face job, and each job's
    /// result line goes both to the console and to the read-only log box that fills the rest of the
    /// window.
    /// </summary>
    class FrmPos : Form
    {
        // 收银程序的设置：终端和平台都在本机
        const string Host = "127.0.0.1";
        /// <summary>
        /// Folder of the running program. Prepare writes camera.jpg, dragonfly.ini and
        /// timelypay.apk here, and the jobs read camera.jpg back from it.
        /// </summary>
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Platform settings shared by the camera window and the ReadSense jobs. Url and Url2 both
        /// point at the stub on port 8091, while Reconova and DeepGlint build their own copies with
        /// other ports.
        /// </summary>
        readonly FaceSettingData cloud = new FaceSettingData() { Acc = "13800000000", Pwd = "123456", Url = "http://" + Host + ":8091/", Url2 = "http://" + Host + ":8091/", ShopId = "shop1", DeviceId = "dev1", TimeSpace = 600, VipGroupId = "vip", FaceKey = "appkey", FaceSecret = "appsecret", OrionAddress = Host + ":11181" };
        readonly TextBox log = new TextBox() { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, ReadOnly = true };
        /// <summary>
        /// Set from the --all argument. The form then runs every job once it is shown and closes
        /// itself, and ShowCamera presses the registration button automatically.
        /// </summary>
        readonly bool all;
        FaceManagerEjeton ejeton;
        FaceManagerDragonfly dragonfly;
        /// <summary>
        /// Picture GUID returned by CameraRegister and sent by Register. 摄像头登记 must run before
        /// 会员注册, or Register sends a null PicUrl.
        /// </summary>
        string registeredPic;

        FrmPos(bool all)
        {
            this.all = all;
            Text = "收银 - 人脸功能例子";
            Size = new Size(900, 600);
            var bar = new FlowLayoutPanel() { Dock = DockStyle.Top, Height = 70, BackColor = ColorSetting.ColorBack };
            var checkout = new ButtonEx2F() { Size = new Size(110, 56), Radius = 12, RoundStyle = RoundStyleF.All, BackColor = ColorSetting.ColorButtonOK, PressColor = ColorSetting.ColorButtonSelect, DrawMyText = true, MyText = "全部运行", MyTextColor = Color.White, MyTextAlign = ContentAlignment.MiddleCenter };
            checkout.Click += (s, e) => RunAll();
            bar.Controls.Add(checkout);
            foreach (var job in Jobs())
            {
                var b = new Button() { Text = job.Key, AutoSize = true, Height = 56 };
                var run = job.Value;
                // Each button runs its own job, with its caption as the result label.
                b.Click += (s, e) => Run(b.Text, run);
                bar.Controls.Add(b);
            }
            // The Fill log is added before the Top bar, so the bar keeps its 70 pixels at the top
            // and the log takes the remaining space.
            Controls.Add(log);
            Controls.Add(bar);
            // With --all the whole run happens on Shown, after the window is visible. Close then
            // ends Application.Run, so the process exits.
            Shown += (s, e) => { if (all) { RunAll(); Close(); } };
        }

        /// <summary>
        /// Caption-to-job table used both for the buttons and by RunAll. A new dictionary is built
        /// on every call, and 摄像头登记 is listed ahead of 会员注册 because the latter needs the former's
        /// picture.
        /// </summary>
        Dictionary<string, Func<string>> Jobs()
        {
            return new Dictionary<string, Func<string>>()
            {
                { "Ejeton", Ejeton }, { "蜻蜓", Dragonfly }, { "摄像头登记", CameraRegister }, { "会员注册", Register },
                { "摄像头识别", CameraRecognise }, { "光线猎手", ReadSense }, { "瑞为", Reconova }, { "深智", DeepGlint },
            };
        }

        void RunAll()
        {
            foreach (var job in Jobs())
            {
                Run(job.Key, job.Value);
            }
        }

        /// <summary>
        /// Any exception becomes a result line, so one failing job does not stop RunAll from
        /// reaching the next one. DoEvents then lets the log box repaint before the next job blocks
        /// the UI thread.
        /// </summary>
        void Run(string name, Func<string> job)
        {
            string text;
            try
            {
                text = job();
            }
            catch (Exception ex)
            {
                text = "异常：" + ex.Message;
            }
            Console.WriteLine(name + "：" + text);
            log.AppendText(name + "：" + text + Environment.NewLine);
            Application.DoEvents();
        }

        /// <summary>
        /// Drives the Ejeton terminal through a full sale: init with POS and branch data, item
        /// lines, member identification, member commit, recharge, coupon and face payment. It then
        /// runs the reset, disable and clear calls and gathers each status into one summary line.
        /// </summary>
        string Ejeton()
        {
            // The callback is static and shared by all device managers, so the job that ran last
            // decides where terminal callbacks go. Dragonfly replaces it with its own collector.
            FaceManagerBase.OpenIdOrFaceCodeHandler = o => Console.WriteLine("  终端回调：" + o);
            ejeton = new FaceManagerEjeton();
            ejeton.LoadInitDataHandler = names => new Dictionary<string, string>() { { "posId", "01" }, { "branchNo", "0001" }, { "branchName", "一号店" } };
            // ReSetSettingData takes the device address from the ipAddress entry returned here,
            // which points at the local stub.
            ejeton.LoadSettingHandler = names => new Dictionary<string, string>() { { "ipAddress", Host } };
            ejeton.SaveSettingHandler = set => { };
            var init = ejeton.Init();
            var item = ejeton.ItemCommit(new FrogModelMain<FrogItemData>() { Data = new FrogItemData() { items = new List<FrogItem>() { new FrogItem() { item_no = "01", item_name = "奶油蛋糕", qty = 1, price = 58, amt = 58 } } } });
            ejeton.VipIdentify("wx");
            // After the identify request, a face is posted to the stub on port 8090. Wait then
            // keeps the message loop running for 3 seconds before VipQuery reads the result.
            Capture(8090, "openid-member");
            Wait(3000);
            // If VipQuery returns no MsgData this line throws, and Run reports the exception
            // instead of the summary.
            string openId = ejeton.VipQuery().MsgData.openId;
            var commit = ejeton.VipCommit(new VipCommitModel() { vip_no = "V001", vip_name = "张三", balance = 100 });
            var charge = ejeton.VipCharge(new FrogChargeInfo() { recharge_amt = 200, give_amt = 20 });
            var coupon = ejeton.CouponsCommit(new CouponsCommitModel() { coupon_no = "C001", coupon_name = "满减券", coupon_amt = 5 });
            ejeton.PayIdentity(1, "wx");
            Capture(8090, "openid-payer");
            Wait(3000);
            var pay = ejeton.PayQuery();
            var clean = ejeton.FaceCodeClean();
            var disable = ejeton.FaceDisable();
            var clear = ejeton.ClearData();
            Wait(500);
            // Reads app_version directly from the stub's /screen page, so the summary shows it
            // next to the version Init reported.
            string apk = (string)Newtonsoft.Json.Linq.JObject.Parse(Get("http://" + Host + ":8090/screen"))["app_version"];
            return "初始化 " + init.status + " 终端版本 " + (init.MsgData == null ? init.Msg : init.MsgData.app_version) + "（升级后 " + apk + "），明细 " + item.status + "，会员 " + openId + "，提交会员 " + commit.status
                + "，充值 " + charge.status + "，优惠券 " + coupon.status + "，刷脸付 " + pay.MsgData + "，重置付款码 " + clean.status + "，置灰 " + disable.status + "，清理 " + clear.status;
        }

        /// <summary>
        /// Runs the Dragonfly terminal's member, payment and phone-number requests and collects
        /// every callback in seen. Each 800 ms Wait gives the terminal time to call back before the
        /// next request.
        /// </summary>
        string Dragonfly()
        {
            var seen = new List<object>();
            FaceManagerBase.OpenIdOrFaceCodeHandler = o => seen.Add(o);
            dragonfly = new FaceManagerDragonfly();
            dragonfly.LoadInitDataHandler = names => new Dictionary<string, string>() { { "posId", "01" } };
            dragonfly.LoadSettingHandler = names => new Dictionary<string, string>();
            dragonfly.SaveSettingHandler = set => { };
            var init = dragonfly.Init();
            dragonfly.VipIdentify();
            Wait(800);
            dragonfly.PayIdentity();
            Wait(800);
            dragonfly.PhoneQueryOpen();
            Wait(800);
            var item = dragonfly.ItemCommit(new FrogModelMain<FrogItemData>() { Data = new FrogItemData() { items = new List<FrogItem>() } });
            // The summary joins all collected callbacks with slashes, reads the Alipay uid from
            // PayQuery, and clears the terminal last.
            return "初始化 " + init.status + "，回调 " + string.Join(" / ", seen) + "，支付宝uid " + dragonfly.PayQuery().UidOrFaceCode + "，明细 " + item.status + "，清理 " + dragonfly.ClearData().status;
        }

        string CameraRegister()
        {
            // 登记要收银员按“人脸识别”；--all 时 2.5 秒后替他按
            var data = ShowCamera(() => FaceMarager.MicroFaceRegister(cloud), "btn_recog");
            // Kept for Register, which sends this GUID as the new member's picture.
            registeredPic = data.PicUrl;
            return "抓拍 " + data.PicUrl;
        }

        /// <summary>
        /// Registers the same member twice: once from the picture grabbed by CameraRegister, and
        /// once from camera.jpg on disk through the V2 path.
        /// </summary>
        string Register()
        {
            var micro = FaceMarager.Rs_Lig_Sta_RegisterMicro(new VipAndSetData() { FaceSettingData = cloud, VipData = new VipData() { VipName = "李四", PicUrl = registeredPic } });
            var orion = FaceMarager.Rs_Lig_Sta_RegisterMicroV2(new VipAndSetData() { FaceSettingData = cloud, VipData = new VipData() { VipName = "李四" } }, Path.Combine(Dir, "camera.jpg"));
            return "摄像头抓拍注册 " + micro.Status + " " + (micro.Data == null ? micro.Msg : micro.Data.FaceID) + "，猎户相机注册 " + orion.Status + " " + (orion.Data == null ? orion.Msg : orion.Data.FaceID);
        }

        string CameraRecognise()
        {
            int frames = 0;
            // Counts frames pushed to the second-screen hook while the window is open. The hook is
            // static, so it is reset to null afterwards; otherwise later camera windows would keep
            // calling this lambda.
            FaceMarager.MicroImage = (png, flag) => frames++;
            // For btnCancel, ShowCamera always starts a 30-second timer that presses it on any
            // camera window still open, even without --all.
            var data = ShowCamera(() => FaceMarager.MicroFaceRecognition(cloud), "btnCancel");
            FaceMarager.MicroImage = null;
            return "会员 " + data.FaceID + "，副屏画面 " + frames + " 帧";
        }

        /// <summary>
        /// Posts two guests to the stub on port 8091 first, so the arrival queries have faces to
        /// return. It then registers a member from the first recent picture.
        /// </summary>
        string ReadSense()
        {
            Capture(8091, "guest-a");
            Capture(8091, "guest-b");
            // The continuous-service calls take ServiceSettingData, so the account, shop and
            // device fields are copied over from cloud.
            var svc = new ServiceSettingData() { Acc = cloud.Acc, Pwd = cloud.Pwd, Url = cloud.Url, Url2 = cloud.Url2, ShopId = cloud.ShopId, DeviceId = cloud.DeviceId, TimeSpace = 600 };
            var con = FaceMarager.Rs_Con_FaceData(svc);
            var ligCon = FaceMarager.Rs_Lig_Con_FaceData(svc);
            var sta = FaceMarager.Rs_Lig_Sta_FaceData(new VipAndSetData() { FaceSettingData = cloud, IsDownLoadPic = true });
            var total = FaceMarager.Rs_Sta_TotalData(new VipAndSetData() { FaceSettingData = cloud });
            // sta.Data must hold at least one entry here; an empty list makes this line throw, and
            // Run reports the exception.
            var reg = FaceMarager.Rs_Lig_Sta_Register(new VipAndSetData() { FaceSettingData = cloud, VipData = new VipData() { VipName = "王五", PicUrl = sta.Data[0].PicUrl } });
            return "到店 " + con.Data.Count + " 人，光麟 " + ligCon.Data.Count + " 人，最近 " + sta.Data.Count + " 张（图 " + sta.Data[0].Pic.Width + "x" + sta.Data[0].Pic.Height + "），今日 " + total.Data.PeopleTotal + " 人（男 " + total.Data.FaceSexData.male
                + "），注册 " + reg.Status + " " + (reg.Data == null ? reg.Msg : reg.Data.FaceID);
        }

        string Reconova()
        {
            Capture(8092, "snap-1");
            // Reconova gets only the account, password and device from cloud, plus its own base
            // URL on port 8092.
            var set = new FaceSettingData() { Acc = cloud.Acc, Pwd = cloud.Pwd, Url = "http://" + Host + ":8092/", DeviceId = cloud.DeviceId };
            var snaps = FaceMarager.Rn_FaceData(new VipAndSetData() { FaceSettingData = set });
            return snaps.Status + "，" + snaps.Data.Count + " 张，最后一张 " + snaps.Data[0].FaceID + "（图 " + (snaps.Data[0].Pic != null) + "）";
        }

        string DeepGlint()
        {
            // Capture returns the URL of the uploaded picture, which is then used as the new
            // member's photo.
            string picture = Capture(8093, "dg-guest");
            var set = new FaceSettingData() { Acc = cloud.Acc, Pwd = cloud.Pwd, Url = "http://" + Host + ":8093/", DeviceId = "repo1", TimeSpace = 600 };
            var reg = FaceMarager.Dg_Register(new VipAndSetData() { FaceSettingData = set, VipData = new VipData() { VipName = "赵六", PicUrl = picture } });
            Wait(1000);
            var faces = FaceMarager.Dg_FaceData(new VipAndSetData() { FaceSettingData = set });
            return "注册 " + reg.Status + " " + (reg.Data == null ? reg.Msg : reg.Data.FaceID) + "，抓拍 " + faces.Data.Count + " 张";
        }

        /// <summary>
        /// Shows the modal camera window through open and can press one of its buttons by timer:
        /// after 2.5 seconds for btn_recog, after 30 seconds for any other button. The timer starts
        /// only with --all or for btnCancel, so CameraRegister without --all leaves the press to
        /// the cashier.
        /// </summary>
        FaceData ShowCamera(Func<FaceData> open, string button)
        {
            var timer = new Timer() { Interval = button == "btn_recog" ? 2500 : 30000 };
            // This is a WinForms timer, so Tick runs on the UI thread inside the dialog's message
            // loop while open() is still blocked.
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                // Every open form named FrmMicroFace gets the click. The list is copied first
                // because a click may close a form and change OpenForms during the loop. Indexing
                // [0] throws if the button is not found.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Name == "FrmMicroFace").ToList())
                {
                    ((Button)f.Controls.Find(button, true)[0]).PerformClick();
                }
            };
            if (all || button == "btnCancel")
            {
                timer.Start();
            }
            // The timer is disposed once the dialog returns, so a pending tick cannot fire on a
            // later window.
            using (timer)
            {
                return open();
            }
        }

        /// <summary>
        /// Waits without freezing the form by pumping messages every 50 ms until the deadline, so
        /// callbacks and repaints keep running. The real wait can exceed ms by one sleep plus
        /// whatever DoEvents handles.
        /// </summary>
        static void Wait(int ms)
        {
            for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; System.Threading.Thread.Sleep(50))
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Downloads the whole response and decodes it as UTF-8, whatever charset the server names.
        /// </summary>
        static string Get(string url)
        {
            using (var wc = new WebClient())
            {
                return Encoding.UTF8.GetString(wc.DownloadData(url));
            }
        }

        /// <summary>
        /// 门店相机把摄像头前的这张脸报给平台，返回图片地址
        /// </summary>
        string Capture(int port, string person)
        {
            using (var wc = new WebClient())
            {
                wc.Headers["Content-Type"] = "image/jpeg";
                // Uploads camera.jpg as the request body, with the person name, shop, device,
                // score, gender and age in the query string.
                string ret = Encoding.UTF8.GetString(wc.UploadData("http://" + Host + ":" + port + "/capture?shop_id=" + cloud.ShopId + "&device_id=" + cloud.DeviceId + "&person=" + person + "&face_score=0.9&gender=male&age=30", File.ReadAllBytes(Path.Combine(Dir, "camera.jpg"))));
                return "http://" + Host + ":" + port + "/pictures/" + ret.Split(new[] { "\"Picture\":\"" }, StringSplitOptions.None)[1].Split('"')[0];
            }
        }

        /// <summary>
        /// 准备柜台上的东西：摄像头前的人脸（camera.jpg）、蜻蜓前的顾客（dragonfly.ini）、要装到终端的新版安装包（timelypay.apk）
        /// </summary>
        static void Prepare()
        {
            // Fixed seed, so every run writes the same picture.
            var rnd = new Random(7);
            using (var bmp = new Bitmap(640, 480))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(150, 200, 200));
                }
                // Fills a 150 x 180 block (x 240–389, y 120–299) with a skin colour whose three
                // channels all shift by one random value from -25 to 25. This keeps every channel
                // between 115 and 249.
                for (int y = 120; y < 300; y++)
                {
                    for (int x = 240; x < 390; x++)
                    {
                        int d = rnd.Next(-25, 26);
                        bmp.SetPixel(x, y, Color.FromArgb(224 + d, 172 + d, 140 + d));
                    }
                }
                bmp.Save(Path.Combine(Dir, "camera.jpg"), ImageFormat.Jpeg);
            }
            File.WriteAllLines(Path.Combine(Dir, "dragonfly.ini"), new[] { "buyerId=2088000000000001", "phoneNo=13900000001" });
            // ZipFile.Open in Create mode fails if the file already exists, so any previous
            // package is removed first. Delete does nothing when the file is missing.
            File.Delete(Path.Combine(Dir, "timelypay.apk"));
            using (var zip = ZipFile.Open(Path.Combine(Dir, "timelypay.apk"), ZipArchiveMode.Create))
            using (var w = new BinaryWriter(zip.CreateEntry("AndroidManifest.xml").Open()))
            {
                // 二进制 AndroidManifest.xml：字符串池 + <manifest xmlns:android android:versionName="1.2.0">
                string[] pool = { "versionName", "android", "http://schemas.android.com/apk/res/android", "manifest", "1.2.0" };
                // Each pool entry is a 16-bit character count followed by the UTF-16 text and a
                // 16-bit terminator, that is 4 + 2 × length bytes. Here the entries total 166
                // bytes, and the padding below rounds that up to 168.
                var strings = pool.SelectMany(s => BitConverter.GetBytes((ushort)s.Length).Concat(Encoding.Unicode.GetBytes(s + "\0"))).ToList();
                while (strings.Count % 4 != 0) strings.Add(0);
                int offset = 0;
                // Offsets come from a side-effecting lambda that runs exactly once because of
                // ToList. For lengths 11, 7, 42, 8 and 5 they are 0, 26, 44, 132 and 152.
                var offsets = pool.Select(s => { int o = offset; offset += 4 + s.Length * 2; return o; }).ToList();
                // Pool chunk size is the 28-byte header plus 4 bytes per offset plus the string
                // bytes: 28 + 20 + 168 = 216.
                int poolSize = 28 + pool.Length * 4 + strings.Count;
                Action<int[]> ints = a => Array.ForEach(a, w.Write);
                // Writes a chunk header: 16-bit type, 16-bit header size, then 32-bit total size.
                Action<int, int, int> chunk = (type, head, size) => { w.Write((ushort)type); w.Write((ushort)head); w.Write(size); };
                // The outer size must cover everything written below: 8 + 216 + 24 + 56 + 24 + 24
                // = 352 bytes. Each later chunk's size is 8 header bytes plus 4 bytes per int it
                // writes.
                chunk(0x0003, 8, 8 + poolSize + 24 + 56 + 24 + 24);
                // The pool header carries the string count, and its fourth int, 28 + 5 × 4 = 48,
                // is where the string bytes begin counted from the chunk start.
                chunk(0x0001, 28, poolSize); ints(new[] { pool.Length, 0, 0, 28 + pool.Length * 4, 0 }); ints(offsets.ToArray()); w.Write(strings.ToArray());
                chunk(0x0100, 16, 24); ints(new[] { 1, -1, 1, 2 });
                chunk(0x0102, 16, 56); ints(new[] { 1, -1, -1, 3, 20 | (20 << 16), 1, 0, 2, 0, 4, 8 | (0x03 << 24), 4 });
                chunk(0x0103, 16, 24); ints(new[] { 1, -1, -1, 3 });
                chunk(0x0101, 16, 24); ints(new[] { 1, -1, 1, 2 });
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Files are prepared before the form opens, because Capture and Register read
            // camera.jpg.
            Prepare();
            Application.EnableVisualStyles();
            Application.Run(new FrmPos(args.Contains("--all")));
        }
    }
}
