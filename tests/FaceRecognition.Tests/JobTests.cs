// 每个任务（R1-R8）一个测试：收银端经由库的公开入口，对着本机的替身做一遍
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FaceRecognition.Func;
using FaceRecognition.Model;
using FaceRecognition.Model.WXFrog;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FaceRecognition.Tests
{
    public class JobTests
    {
        [Fact]
        public void R1_EjetonTerminal_ServesTheTill()
        {
            var seen = new BlockingCollection<object>();
            // Values may arrive on other threads, so a BlockingCollection with TryTake timeouts
            // waits for them.
            FaceManagerBase.OpenIdOrFaceCodeHandler = o => seen.Add(o);
            // 刚加载的库：收银端第一次初始化没给参数时回消息
            typeof(FaceManagerEjeton).GetProperty("InitInfo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var none = Stands.Ejeton("127.0.0.1");
            // With empty init data, the first Init must fail with that message.
            none.LoadInitDataHandler = names => new Dictionary<string, string>();
            var first = none.Init();
            Assert.False(first.status);
            Assert.Equal("初始化参数为null", first.Msg);
            var ej = Stands.Ejeton("127.0.0.1");
            var init = ej.Init();
            Assert.True(init.status, init.Msg);
            Assert.Equal("0", init.MsgData.code);
            Assert.Equal("一号店", (string)Stands.Get("http://127.0.0.1:8090/screen")["settings"]["branchName"]);

            var items = new FrogModelMain<FrogItemData>() { Data = new FrogItemData() { items = new List<FrogItem>() { new FrogItem() { item_no = "01", item_name = "奶油蛋糕", qty = 1, price = 58, amt = 58 } } } };
            Assert.True(ej.ItemCommit(items).status);
            Assert.True(ej.VipIdentify("wx").status);
            // The handler must receive the captured openid within 15 seconds.
            Stands.Capture("8090", "ej", "ej", "openid-vip");
            object got;
            Assert.True(seen.TryTake(out got, 15000));
            Assert.Equal("openid-vip", got);
            Assert.Equal("openid-vip", ej.VipQuery().MsgData.openId);
            Assert.True(ej.VipCommit(new VipCommitModel() { vip_no = "V1", vip_name = "张三", balance = 100 }).status);
            Assert.True(ej.VipCharge(new FrogChargeInfo() { recharge_amt = 200, give_amt = 20 }).status);
            Assert.True(ej.CouponsCommit(new CouponsCommitModel() { coupon_no = "C1", coupon_amt = 5 }).status);
            var screen = Stands.Get("http://127.0.0.1:8090/screen");
            Assert.Equal("奶油蛋糕", (string)screen["items"]["items"][0]["item_name"]);
            Assert.Equal("张三", (string)screen["vip"]["vip_name"]);
            Assert.Equal(200m, (decimal)screen["recharges"].Last["real_amt"]);
            Assert.Equal("C1", (string)screen["coupons"].Last["coupon_no"]);

            Assert.True(ej.PayIdentity(1, "wx").status);
            Stands.Capture("8090", "ej", "ej", "openid-pay");
            Assert.True(seen.TryTake(out got, 15000));
            var pay = ej.PayQuery();
            Assert.True(pay.status);
            Assert.Equal("openid-pay", pay.MsgData);
            // For pay, the handler gets a 32-character value, not the openid that PayQuery
            // returns.
            Assert.Equal(32, ((string)got).Length);
            Assert.True(ej.FaceCodeClean().status);
            // After FaceCodeClean the pay query fails.
            Assert.False(ej.PayQuery().status);
            Assert.True(ej.FaceDisable().status);
            Assert.True(ej.ClearVipData().status);
            Assert.True(ej.ClearListData().status);
            screen = Stands.Get("http://127.0.0.1:8090/screen");
            Assert.True((bool)screen["face_disabled"]);
            Assert.Equal(JTokenType.Null, screen["vip"].Type);
            Assert.Equal(JTokenType.Null, screen["items"].Type);
            Assert.True(ej.ClearData().status);
        }

        [Fact]
        public void R2_DragonflyTerminal_AnswersThroughTheCallback()
        {
            string guest = Path.Combine(Stands.Dir, "dragonfly.ini");
            // dragonfly.ini in Stands.Dir supplies the buyerId and the phoneNo. It is deleted in
            // finally.
            File.WriteAllLines(guest, new[] { "buyerId=2088000000000001", "phoneNo=13900000001" });
            try
            {
                var seen = new BlockingCollection<object>();
                FaceManagerBase.OpenIdOrFaceCodeHandler = o => seen.Add(o);
                var df = new FaceManagerDragonfly();
                df.LoadInitDataHandler = names => new Dictionary<string, string>() { { "posId", "01" } };
                df.LoadSettingHandler = names => new Dictionary<string, string>();
                df.SaveSettingHandler = set => { };
                Assert.True(df.Init().status);
                object got;
                Assert.True(df.VipIdentify().status);
                Assert.True(seen.TryTake(out got, 5000));
                Assert.Equal("2088000000000001", got);
                Assert.True(df.PayIdentity().status);
                Assert.True(seen.TryTake(out got, 5000));
                Assert.Matches("^28[0-9]{16}$", (string)got);
                Assert.Equal("2088000000000001", df.PayQuery().UidOrFaceCode);
                Assert.Equal("2088000000000001", df.AliUid);
                // AliUid is consumed when read: the first read gives the uid, the second gives an
                // empty string.
                Assert.Equal(string.Empty, df.AliUid);
                // 下一位顾客付款没成功：查不到上一位的 uid
                Assert.True(df.PayIdentity().status);
                Assert.True(seen.TryTake(out got, 5000));
                // buyerId is removed. PayQuery after the pause must not return the previous uid.
                File.WriteAllLines(guest, new[] { "phoneNo=13900000001" });
                Assert.True(df.PayIdentity().status);
                System.Threading.Thread.Sleep(1000);
                Assert.False(df.PayQuery().status);
                Assert.True(df.PhoneQueryOpen().status);
                Assert.True(seen.TryTake(out got, 5000));
                Assert.Equal("13900000001", got);
                Assert.True(df.PhoneQueryClose().status);
                Assert.True(df.ItemCommit(new FrogModelMain<FrogItemData>() { Data = new FrogItemData() { items = new List<FrogItem>() } }).status);
                Assert.True(df.VipCommit(new VipCommitModel() { vip_no = "V1" }).status);
                Assert.True(df.VipQuery().status);
                Assert.True(df.VipCharge(new FrogChargeInfo() { recharge_amt = 10 }).status);
                Assert.True(df.CouponsCommit(new CouponsCommitModel() { coupon_no = "C1" }).status);
                Assert.True(df.FaceDisable().status);
                Assert.True(df.ClearVipData().status);
                Assert.True(df.ClearListData().status);
                // Unlike the Ejeton terminal, FaceCodeClean reports false here.
                Assert.False(df.FaceCodeClean().status);
            }
            finally
            {
                File.Delete(guest);
            }
        }

        [Fact]
        public void R3_CameraWindow_RegistersByHandAndRecognisesByItself()
        {
            string device = Stands.NewId();
            var set = Stands.Cloud(Stands.ReadSense, "", device);
            Stands.Camera(Stands.Picture(true, ImageFormat.Png, new Rectangle(240, 120, 150, 180)));
            int frames = 0;
            // 副屏第一次没准备好（抛异常），之后的画面照样送过去
            FaceMarager.MicroImage = (png, flag) => { if (flag == 0 && frames++ == 0) throw new InvalidOperationException("副屏未就绪"); };
            try
            {
                var reg = Stands.OnScreen(() => FaceMarager.MicroFaceRegister(set), 2500, "btn_recog");
                Assert.False(string.IsNullOrEmpty(reg.PicUrl));
                Assert.True(frames > 1);
                var member = FaceMarager.Rs_Lig_Sta_RegisterMicro(new VipAndSetData() { FaceSettingData = set, VipData = new VipData() { VipName = "李四", PicUrl = reg.PicUrl } });
                Assert.Equal(FuncResultStatus.Success, member.Status);

                var window = new WeakReference(null);
                // This is the Windows Forms timer, so Tick runs on the UI thread while the window
                // is open. The form is held only through the WeakReference.
                using (var look = new Timer() { Interval = 100 })
                {
                    look.Tick += (s, e) => { look.Stop(); window.Target = Application.OpenForms["FrmMicroFace"]; };
                    look.Start();
                    var rec = Stands.OnScreen(() => FaceMarager.MicroFaceRecognition(set), 30000, "btnCancel");
                    Assert.Equal(member.Data.FaceID, rec.FaceID);
                }
                // 关掉的窗口不再被占用，能被回收
                System.Threading.Thread.Sleep(2000);
                // Finalizers run between the two collections, so objects they release are
                // collected too.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                Assert.False(window.IsAlive);
            }
            finally
            {
                FaceMarager.MicroImage = null;
            }
        }

        [Fact]
        public void R4_RegisterWithOrionCamera_CreatesTheMemberOnce()
        {
            string device = Stands.NewId();
            var vs = new VipAndSetData() { FaceSettingData = Stands.Cloud(Stands.ReadSense, "", device), VipData = new VipData() { VipName = "王五" } };
            string photo = Path.Combine(Path.GetTempPath(), "frtests-" + device + ".jpg");
            // x shifts with the current millisecond (100 to 199), so each run's picture differs.
            File.WriteAllBytes(photo, Stands.Picture(true, ImageFormat.Jpeg, new Rectangle(100 + DateTime.Now.Millisecond % 100, 100, 150, 180)));
            var first = FaceMarager.Rs_Lig_Sta_RegisterMicroV2(vs, photo);
            Assert.Equal(FuncResultStatus.Success, first.Status);
            Assert.False(string.IsNullOrEmpty(first.Data.FaceID));
            Assert.Equal("true", (string)Stands.Get("http://127.0.0.1:11181/getOrionState")["orion_state"]);
            var again = FaceMarager.Rs_Lig_Sta_RegisterMicroV2(vs, photo);
            // Registering the same member a second time is refused.
            Assert.Equal(FuncResultStatus.Fail, again.Status);
            Assert.Equal("该会员已在平台注册过", again.Msg);
        }

        [Fact]
        public void R5_ReadSenseClouds_ReportTheShopsFaces()
        {
            string shop = Stands.NewId(), device = Stands.NewId();
            var a = Stands.Capture("8091", shop, device, "p1", "&gender=female&age=30&face_score=0.9");
            Stands.Capture("8091", shop, device, "p2", "&gender=male&age=40&face_score=0.9");
            Stands.Capture("8091", shop, device, "p3", "&gender=male&age=40&face_score=0.3");
            var set = Stands.Cloud(Stands.ReadSense, shop, device);
            var svc = new ServiceSettingData() { Acc = set.Acc, Pwd = set.Pwd, Url = set.Url, Url2 = set.Url2, ShopId = shop, DeviceId = device, TimeSpace = 60 };

            var member = FaceMarager.Rs_Lig_Sta_Register(new VipAndSetData() { FaceSettingData = set, VipData = new VipData() { VipName = "赵六", PicUrl = Stands.PictureUrl("8091", a) } });
            Assert.Equal(FuncResultStatus.Success, member.Status);
            var con = FaceMarager.Rs_Con_FaceData(svc);
            Assert.Equal(3, con.Data.Count);
            // Only 2 of the 3 captures come back. p3 differs only by face_score 0.3.
            Assert.Equal(2, FaceMarager.Rs_Lig_Con_FaceData(svc).Data.Count);
            var sta = FaceMarager.Rs_Lig_Sta_FaceData(new VipAndSetData() { FaceSettingData = set, IsDownLoadPic = true });
            Assert.Equal(new[] { "p2", member.Data.FaceID }, sta.Data.Select(f => f.FaceID));
            Assert.Equal(640, sta.Data[0].Pic.Width);
            var total = FaceMarager.Rs_Sta_TotalData(new VipAndSetData() { FaceSettingData = set });
            Assert.Equal(FuncResultStatus.Success, total.Status);
            Assert.Equal(3, total.Data.PeopleTotal);
            // Three captures give female 1, male 2 and unknown 0. Ages 30 and 40 give groups of 1
            // and 2.
            Assert.Equal(new long[] { 1, 2, 0 }, new[] { total.Data.FaceSexData.female, total.Data.FaceSexData.male, total.Data.FaceSexData.unknown });
            Assert.Equal(new long[] { 1, 2 }, total.Data.FaceAgeDataList.Select(g => g.Count));
            // 图片地址带查询参数（含 &）时原样登记
            string link = Stands.PictureUrl("8091", a) + "?w=640&h=480";
            var other = FaceMarager.Rs_Lig_Sta_Register(new VipAndSetData() { FaceSettingData = set, VipData = new VipData() { VipName = "钱八", PicUrl = link } });
            Assert.Equal(link, other.Data.PicUrl);
        }

        [Fact]
        public void R6_ReconovaSnaps_AreTodaysLastFaces()
        {
            string device = Stands.NewId();
            Stands.Capture("8092", device, device, "snap-1");
            Stands.Capture("8092", device, device, "snap-2");
            var snaps = FaceMarager.Rn_FaceData(new VipAndSetData() { FaceSettingData = Stands.Cloud(Stands.Reconova, "", device) });
            Assert.Equal(FuncResultStatus.Success, snaps.Status);
            // Snaps come newest first.
            Assert.Equal(new[] { "snap-2", "snap-1" }, snaps.Data.Select(f => f.FaceID));
            Assert.Equal(480, snaps.Data[0].Pic.Height);
        }

        [Fact]
        public void R7_DeepGlint_RegistersAndListsFaces()
        {
            // 时间窗里有7张抓拍，最近的一张（要登记的会员）在列出的6张里
            string device = Stands.NewId();
            for (int i = 0; i < 6; i++)
            {
                // The device id in each name keeps captures apart between runs.
                Stands.Capture("8093", device, device, "guest-" + i + device);
            }
            var seenBefore = Stands.Capture("8093", device, device, "guest-" + device);
            var set = Stands.Cloud(Stands.DeepGlint, "", device);
            set.TimeSpace = 10;
            var member = FaceMarager.Dg_Register(new VipAndSetData() { FaceSettingData = set, VipData = new VipData() { VipName = "孙七", PicUrl = Stands.PictureUrl("8093", seenBefore) } });
            Assert.Equal(FuncResultStatus.Success, member.Status);
            // 查询截止到当前整秒
            System.Threading.Thread.Sleep(1000);
            var faces = FaceMarager.Dg_FaceData(new VipAndSetData() { FaceSettingData = set, IsDownLoadPic = true });
            Assert.Equal(FuncResultStatus.Success, faces.Status);
            var face = faces.Data.Single(f => f.PicUrl == Stands.PictureUrl("8093", seenBefore));
            Assert.Equal(member.Data.FaceID, face.FaceID);
            Assert.NotNull(face.Pic);
        }

        [Fact]
        public void R8_RoundButton_PaintsInsideItsRoundedCorners()
        {
            using (var form = new Form())
            {
                var button = new ButtonEx2F() { Size = new Size(120, 48), Radius = 16, RoundStyle = RoundStyleF.All, BackColor = ColorSetting.ColorButton, DrawMyText = true, MyText = "结账" };
                form.Controls.Add(button);
                form.Show();
                button.Refresh();
                Application.DoEvents();
                using (var bmp = new Bitmap(120, 48))
                {
                    // The corner pixel is pre-set to black. After drawing it must not have the
                    // button colour, because it lies outside the radius-16 rounding, while (10,
                    // 24) lies inside.
                    bmp.SetPixel(1, 1, Color.Black);
                    button.DrawToBitmap(bmp, new Rectangle(0, 0, 120, 48));
                    Assert.Equal(ColorSetting.ColorButton.ToArgb(), bmp.GetPixel(10, 24).ToArgb());
                    Assert.NotEqual(ColorSetting.ColorButton.ToArgb(), bmp.GetPixel(1, 1).ToArgb());
                    Assert.False(button.Region.IsVisible(1, 1));
                    Assert.True(button.Region.IsVisible(60, 2));
                }
            }
        }
    }
}
