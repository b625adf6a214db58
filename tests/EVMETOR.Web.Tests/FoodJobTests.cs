// One test a Food job (F1-F16 of DESIGN.md), each through WebApiConfig.Register's pipeline on rows
// it inserts itself, asserting what the job computed.
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using EVMETOR.Food.Mobile.Service;
using EVMETOR.Food.Mobile.Service.DataAccess;
using EvmetorPayCore;
using Newtonsoft.Json.Linq;
using Xunit;
using static EVMETOR.Web.Tests.FoodApp;

// 请求与 WebSocket 均同步等待结果，测试保持顺序执行
#pragma warning disable xUnit1031

namespace EVMETOR.Web.Tests
{
    [Collection("Food")]
    public class FoodJobTests
    {
        public FoodJobTests()
        {
            // Each test starts from the three-merchant settings, undoing F16's rewrite if it ran
            // earlier.
            EnsureMerchants();
        }

        static void Shop(string shop, string name)
        {
            // Shops are inserted with state '1'. Their numbers come from Id, so each run adds
            // fresh rows.
            Sql("EVMETOR_MST", "INSERT INTO BD_Shop VALUES (@p0, @p1, '1')", shop, name);
        }

        [Fact]
        public void F01_ShopCheck()
        {
            var shop = Id("S101");
            Shop(shop, "一号店");
            // An existing shop answers "0"; a shop number with no row answers "1".
            Assert.Equal("0", (string)Call("Shop/ShopCheck" + Query(MST, shop), new { })["Data"]);
            Assert.Equal("1", (string)Call("Shop/ShopCheck" + Query(MST, Id("S199")), new { })["Data"]);
        }

        [Fact]
        public void F02_ShopName()
        {
            var shop = Id("S102");
            Shop(shop, "二号店");
            Assert.Equal("二号店", (string)Call("Shop/Name/" + shop + Query(MST, shop))["Data"]);
        }

        [Fact]
        public void F03_PayConfig()
        {
            var shop = Id("S103");
            Shop(shop, "三号店");
            MstParam(shop, "ScanCodePayWay", "2");
            MstParam(shop, "EvmetorPayMerchantCode", "PAY103");
            var data = Call("Config/PayConfig" + Query(MST, shop))["Data"];
            Assert.Equal("2", (string)data["ScanCodePayWay"]);
            Assert.Equal("PAY103", (string)data["EvmetorPayMerchantCode"]);
            Assert.Equal("1", (string)data["ShopMode"]);
            Assert.Equal("18090", (string)data["Port"]);
            // VersionCheck is true here because FoodApp's constructor inserted the merchant-level
            // version rows.
            Assert.True((bool)data["VersionCheck"]);
            // 库中没有版本行：报告版本问题而不出错（MST 与 XSK）
            foreach (var m in new[] { Tuple.Create(MST, "EVMETOR_MST", "SYS_Parameter", "system_database_version", "6.0.0"), Tuple.Create(XSK, "EVMETOR_XSK", "cybr_sys_parameter", "DataBase_Version", "1.0.0") })
            {
                Sql(m.Item2, "DELETE FROM " + m.Item3 + " WHERE vch_parameter = @p0", m.Item4);
                try
                {
                    // Id("S103V") is a shop with no rows of its own; only the merchant's missing
                    // version row matters.
                    data = Call("Config/PayConfig" + Query(m.Item1, Id("S103V")))["Data"];
                    Assert.False((bool)data["VersionCheck"]);
                    Assert.Contains("必须升级", (string)data["VersionMessage"]);
                }
                finally
                {
                    // Restoring in finally keeps the version check passing for later tests even
                    // when an assertion fails.
                    Sql(m.Item2, "INSERT INTO " + m.Item3 + " VALUES (@p0, @p1)", m.Item4, m.Item5);
                }
            }
        }

        [Fact]
        public void F04_ShopDishesMergesSpecsUnderTheirType()
        {
            var shop = Id("S104");
            MstDish(shop, Id("A104"), "鱼香肉丝", 38m, "大");
            // Same dish number with specs 大 and 小: BD_Dish gets one row and BD_DishPrice gets 38
            // and 28.
            MstDish(shop, Id("A104"), "鱼香肉丝", 28m, "小");
            MstDish(shop, Id("B104"), "米饭", 2m);
            MstDish(shop, Id("C104"), "茶位费", 3m);
            // 茶位费行不带规格（NULL）：按空规格标记
            Sql("EVMETOR_MST", "INSERT INTO U_dish_teawatercharge VALUES (@p0, @p1, NULL, 'Y')", shop, Id("C104"));
            var menu = (JArray)Call("Dish/ShopDishes" + Query(MST, shop), new { })["Data"];
            // The type name heads the list, then one entry per dish; both specs of A104 merge into
            // a single entry.
            Assert.Equal(new[] { "热菜", Id("A104"), Id("B104"), Id("C104") }, menu.Select(m => (string)m["ID"]));
            // Specs come back cheapest first, 28 then 38, although they were inserted in the other
            // order.
            Assert.Equal(new[] { 28m, 38m }, menu[1]["Spec"].Select(s => (decimal)s["Price"]));
            Assert.Equal(2m, (decimal)menu[2]["Price"]);
            Assert.Equal("Y", (string)menu[3]["IsWaterFee"]);
        }

        [Fact]
        public void F05_OrderPromotion()
        {
            var shop = Id("S105");
            var now = DateTime.Now;
            // Active from yesterday to tomorrow by date and from 00:00:00 to 23:59:59 (86399
            // seconds) by time, so it applies whenever the test runs.
            Sql("EVMETOR_MST", @"INSERT INTO OM_Promotion (ch_promotionno, ch_mflag, ch_stopflag, ch_state, dt_begindate, dt_enddate, dt_operatedate, dt_begintime, dt_endtime)
VALUES (@p0, '1', 'N', 'Y', @p1, @p2, @p3, @p4, @p5);
INSERT INTO OM_PromotionShop VALUES (@p0, @p6);
INSERT INTO OM_PromotionType VALUES (@p0, 'T9');", Id("P105"), now.AddDays(-1), now.AddDays(1), now, now.Date, now.Date.AddSeconds(86399), shop);
            var data = Call("Dish/Promotion" + Query(MST, shop))["Data"];
            Assert.Equal(Id("P105"), (string)data["Promotionno"]);
            Assert.Equal("T9", (string)data["ExcludeTypes"][0]);
        }

        [Fact]
        public void F06_SuitOptionsWithDefaults()
        {
            var suit = Id("G106");
            // Suit item 1 has count 1 and offers C (default) or D (+1). Item 2 has count 2 with E
            // as its default.
            Sql("EVMETOR_MST", @"INSERT INTO BD_Dish (ch_dishno, vch_dishname) VALUES (@p1, N'可乐'), (@p2, N'雪碧'), (@p3, N'薯条');
INSERT INTO OM_DishSuitItem VALUES (@p0, 1, 1), (@p0, 2, 2);
INSERT INTO OM_DishSuit (ch_suitno, int_suititem, ch_dishno, vch_spec, num_price_add, ch_default) VALUES (@p0, 1, @p1, '', 0, 'Y'), (@p0, 1, @p2, '', 1, 'N'), (@p0, 2, @p3, '', 0, 'Y');",
                suit, Id("C106"), Id("D106"), Id("E106"));
            var options = (JArray)Call("Dish/Suit/" + suit + Query(MST, Id("S106")))["Data"];
            Assert.Equal(2, options.Count);
            // Choosed follows ch_default: C true, D false.
            Assert.Equal(new[] { true, false }, options[0]["SuitItems"].Select(i => (bool)i["Choosed"]));
            Assert.Equal(2m, (decimal)options[1]["Count"]);
        }

        [Fact]
        public void F07_ClearCacheReloadsTheMenu()
        {
            var shop = Id("S107");
            MstDish(shop, Id("A107"), "茶", 10m);
            // Index 1 is the first dish after the type heading.
            Func<decimal> price = () => (decimal)Call("Dish/ShopDishes" + Query(MST, shop), new { })["Data"][1]["Price"];
            Assert.Equal(10m, price());
            Sql("EVMETOR_MST", "UPDATE BD_DishPrice SET num_price1 = 12 WHERE ch_branchno = @p0", shop);
            // Still 10: the menu is served from cache, so the UPDATE is not yet visible.
            Assert.Equal(10m, price());
            Assert.True((bool)Call("Dish/ClearCache/" + MST + "/" + shop)["Success"]);
            // After ClearCache for this merchant and shop, the next read sees the updated price
            // 12.
            Assert.Equal(12m, price());
        }

        [Fact]
        public void F08_DishPictures()
        {
            var dish = Id("A108");
            var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
            // The picture is stored for a dish that has no BD_Dish row or shop scope yet.
            Sql("EVMETOR_MST", "INSERT INTO BD_DishPicture VALUES (@p0, N'招牌', @p1)", dish, png);
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DishImages", MST, dish + "x256.jpg");
            Assert.Equal("1", (string)Call("Pictrue/Modified/" + MST + "/" + dish));
            var image = Send("DishImages/" + MST + "/" + dish + "x50.jpg");
            Assert.Equal("image/jpeg", image.Content.Headers.ContentType.MediaType);
            // 0xFF is the first byte of every JPEG, so the response is a converted image.
            Assert.Equal(0xFF, image.Content.ReadAsByteArrayAsync().Result[0]);
            Assert.True(File.Exists(file));
            Assert.Equal("1", (string)Call("Pictrue/Remove/" + MST + "/" + dish));
            // Remove deletes the cached x256 file.
            Assert.False(File.Exists(file));
            var shop = Id("S108");
            MstDish(shop, dish, "招牌菜", 9m);
            // Once MstDish puts the dish in the shop's download scope, PicturesRefresh for that
            // shop writes the file again.
            Assert.Equal("1", (string)Call("Pictrue/PicturesRefresh/" + MST + "/" + shop));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void F09_ConfirmSubmitsTheOrderToThePos()
        {
            string shop = Id("S109"), table = Id("T109");
            // No billno; one dish, 2 at 15.
            Assert.True((bool)Call("Order/Confirm" + Query(MST, shop, table, "u109"), Order(null, Id("A109"), 2, 15m, "N"))["Success"]);
            var orderNo = (string)Sql("EVMETOR_MST", "SELECT orderno FROM wxsf_order_dish WHERE branchno = @p0 AND tableno = @p1", shop, table);
            Assert.StartsWith("SMDC_" + DateTime.Now.ToString("yyyyMMdd") + "_", orderNo);
            // 2 × 15 = 30 reached the order queue.
            Assert.Equal(30m, Convert.ToDecimal(Sql("EVMETOR_MST", "SELECT SUM(num_num * num_price) FROM cyhq_u_tmp_orderdish_qu WHERE orderno = @p0", orderNo)));
            Assert.Contains("/OrderConfirm?shopno=" + shop + "&orderno=" + orderNo, PosCalls);
        }

        [Fact]
        public void F10_PayFirstOrderIsCachedThenSaved()
        {
            string shop = Id("S110"), table = Id("T110"), q = Query(MST, shop, table, "u110");
            // CachePayOrder returns the new order number in Data.
            var orderNo = (string)Call("Order/CachePayOrder" + q, Order(null, Id("A110"), 1, 8m, "N"))["Data"];
            // With the same uuid as the caching call, HasMemberPaying answers true.
            Assert.True((bool)Call("Order/HasMemberPaying" + q)["Data"]);
            // No payflag while the order is only cached.
            Assert.Null(Sql("EVMETOR_MST", "SELECT payflag FROM wxsf_order_dish WHERE orderno = @p0", orderNo));
            Assert.True((bool)Call("Order/SaveCacheOrder/" + orderNo + q)["Success"]);
            // SaveCacheOrder sets payflag to "1".
            Assert.Equal("1", Sql("EVMETOR_MST", "SELECT payflag FROM wxsf_order_dish WHERE orderno = @p0", orderNo));
        }

        [Fact]
        public void F11_CallPayCallsTheWaiter()
        {
            string shop = Id("S111"), table = Id("T111");
            Assert.True((bool)Call("Order/CallPay" + Query(MST, shop, table))["Success"]);
            Assert.Contains("/CallPay?shopno=" + shop + "&tableno=" + table, PosCalls);
        }

        static void Bill(string shop, string table, string bill, string dish, decimal amount)
        {
            // Each call adds one line of the table's open bill with 3 guests and ch_payflag 'N';
            // the dish number also serves as the dish name.
            Sql("EVMETOR_MST", @"INSERT INTO U_BarCodeOrderPay (ch_branchno, ch_tableno, ch_billno, ch_dishno, ch_dishname, vch_spec, num_num, num_amt, dt_operateDate, int_person, ch_payflag, ch_state)
VALUES (@p0, @p1, @p2, @p3, @p3, '', 1, @p4, @p5, 3, 'N', '0')", shop, table, bill, dish, amount, DateTime.Now);
        }

        [Fact]
        public void F12_TheTablesOpenBill()
        {
            string shop = Id("S112"), table = Id("T112");
            Bill(shop, table, "B112", "A112", 20m);
            // A negative line with dish number Dis0005; the asserts below show it comes back named
            // 满减.
            Bill(shop, table, "B112", "Dis0005", -5m);
            foreach (var action in new[] { "Order/GetOrder", "Order/HistoryOrder" })
            {
                var data = Call(action + Query(MST, shop, table))["Data"];
                Assert.Equal("B112", (string)data["billno"]);
                Assert.Equal(3, (int)data["personnum"]);
                // Sorted so the order in which lines are returned does not matter.
                Assert.Equal(new[] { "A112", "满减" }, data["Details"].Select(d => (string)d["item_name"]).OrderBy(n => n));
            }
        }

        [Fact]
        public void F13_SetOrderPaySettlesTheBill()
        {
            string shop = Id("S113"), table = Id("T113"), q = Query(MST, shop, table, "u113");
            Bill(shop, table, "B113", "A113", 20m);
            // Using B113 as billno ties the pay order to the open bill inserted above.
            var orderNo = (string)Call("Order/CachePayOrder" + q, Order("B113", "A113", 1, 20m, "N"))["Data"];
            Assert.True((bool)Call("Order/SetOrderPay/" + orderNo + q)["Success"]);
            Assert.Equal("1", Sql("EVMETOR_MST", "SELECT ch_payflag FROM U_BarCodeOrderPay WHERE ch_tableno = @p0", table));
            // StartsWith tolerates further query parameters after amount=20.
            Assert.Contains(PosCalls, c => c.StartsWith("/OrderFinish?shopno=" + shop + "&tableno=" + table + "&billno=B113&payno=ZU&amount=20"));
        }

        /// <summary>
        /// 开通易付Pay的门店上缓存一单（账单号 B+桌台）并发起支付，返回 (订单号, 交易号)
        /// </summary>
        public static Tuple<string, string> StartPay(string shop, string table, string afterPay)
        {
            Shop(shop, "支付店");
            MstParam(shop, "EvmetorPayMerchantCode", "PAY" + shop);
            var q = Query(MST, shop, table, "u" + table);
            var orderNo = (string)Call("Order/CachePayOrder" + q, Order("B" + table, "A" + shop, 1, 12m, "N"))["Data"];
            var qr = (string)Call("Order/CallEvmetorPay/" + orderNo + "/" + afterPay + q)["Data"];
            Assert.Contains("amount=12", qr);
            // Example: "...?amount=12&out_trade_no=ABC" gives "ABC"; 13 is the length of
            // "out_trade_no=".
            var tradeNo = qr.Split('?', '&').First(p => p.StartsWith("out_trade_no=")).Substring(13);
            return Tuple.Create(orderNo, tradeNo);
        }

        [Fact]
        public void F14_PollerCompletesAPaidOrder()
        {
            string shop = Id("S114"), table = Id("T114");
            var pay = StartPay(shop, table, "0");
            // 后付的单子缓存已过期且未存订单 JSON：记错误，不挡住同商户的其它单子
            var lost = StartPay(Id("S1141"), Id("T1141"), "1");
            // Dropping the cached order leaves only the database row for the poller.
            OrderCacheMgr.Manager.RemoveCacheOrder(lost.Item1);
            // 两分钟前发起的支付也要查询
            Sql("EVMETOR_MST", "UPDATE U_EvmetorPayOrder SET pay_create_date = @p0, order_json = CASE WHEN out_trade_no = @p2 THEN '' ELSE order_json END WHERE out_trade_no IN (@p1, @p2)", DateTime.Now.AddMinutes(-5), pay.Item2, lost.Item2);
            // Reloads unpaid orders so the backdated rows are what the poller sees.
            EvmetorPayOrderUtility.InitCache();
            PayMain.MarkPaid(pay.Item2, "WX");
            PayMain.MarkPaid(lost.Item2, "WX");
            // One poll pass handles both trades: the lost one fails and the other still completes.
            EvmetorPayOrderUtility.DoOrderCheck();
            Assert.Equal("1", (string)Call("Order/OrderStateByOrderNo/" + pay.Item1 + Query(MST, shop, table))["Data"]);
            // The pay number is stored as pay way, hyphen, trade number.
            Assert.Equal("WX-" + pay.Item2, Sql("EVMETOR_MST", "SELECT ch_wxpayno FROM cyhq_u_tmp_orderdish_qu WHERE orderno = @p0", pay.Item1));
            Assert.Contains("/OrderConfirm?shopno=" + shop + "&orderno=" + pay.Item1, PosCalls);

            // 已由 SaveCacheOrder 下单的：支付通知与轮询都不再下单
            string shop2 = Id("S1142"), table2 = Id("T1142"), q2 = Query(MST, shop2, table2, "u" + table2);
            var placed = StartPay(shop2, table2, "0");
            // The order is placed before the payment is reported.
            Assert.True((bool)Call("Order/SaveCacheOrder/" + placed.Item1 + q2)["Success"]);
            PayMain.MarkPaid(placed.Item2, "WX");
            var notify = new { body = new JObject { ["out_trade_no"] = placed.Item2, ["pay_result"] = "TRADE_SUCCESS", ["pay_way"] = "WX" }.ToString() };
            Assert.Equal("success", (string)Call("Order/PayCallback" + q2, notify));
            EvmetorPayOrderUtility.DoOrderCheck();
            Assert.Equal("1", (string)Call("Order/OrderState/" + placed.Item2 + q2)["Data"]);
            // Assert.Single: neither the callback nor the poll sent a second OrderConfirm.
            Assert.Single(PosCalls, c => c.StartsWith("/OrderConfirm?shopno=" + shop2 + "&orderno=" + placed.Item1));
        }

        [Fact]
        public void F15_TableSyncOverWebSocket()
        {
            var port = OpenSocket();
            var table = Id("W115");
            using (var a = new ClientWebSocket())
            using (var b = new ClientWebSocket())
            {
                a.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait();
                b.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait();
                // b joins the table with fl true; a then sends dish D1 with fl false.
                SendText(b, "{\"ui\":\"B\",\"ti\":\"" + table + "\",\"fl\":true}");
                // Gives the host time to register b before a's message arrives.
                Thread.Sleep(300);
                SendText(a, "{\"ui\":\"A\",\"ti\":\"" + table + "\",\"d\":\"D1\",\"fl\":false}");
                var synced = JObject.Parse(Receive(b));
                // b receives an object keyed by user "A" whose "D1" value is a JSON string with d
                // = "D1".
                Assert.Equal("D1", (string)JObject.Parse((string)synced["A"]["D1"])["d"]);
                Assert.True((bool)Call("Order/ClearTableSocketCache/" + table)["Success"]);
                // Clearing the table's cache pushes an empty object to the connected client.
                Assert.Equal("{}", Receive(b));
            }
        }

        static void SendText(ClientWebSocket socket, string text)
        {
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        static string Receive(ClientWebSocket socket)
        {
            // A single ReceiveAsync into 8192 bytes reads only the first chunk of a longer
            // message.
            var buffer = new byte[8192];
            var task = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            Assert.True(task.Wait(5000), "no WebSocket message");
            return Encoding.UTF8.GetString(buffer, 0, task.Result.Count);
        }

        [Fact]
        public void F16_MerchantsComeFromTheWatchedSettingsFile()
        {
            var merchant = Id("MST");
            var shop = Id("S116");
            Shop(shop, "新商户店");
            try
            {
                // 明文 JSON 也可；改写后 DatabaseInfoMgr 经文件监控重新载入
                File.WriteAllText(SettingsFile, Merchants(false, merchant));
                WaitFor(() => EVMETOR.Food.Mobile.Service.DataAccess.DatabaseInfoMgr.Manager.GetAll().Any(d => d.Key == merchant));
                // The new merchant shares the MST database, so the shop inserted there is found
                // through it.
                Assert.Equal("新商户店", (string)Call("Shop/Name/" + shop + Query(merchant, shop))["Data"]);
            }
            finally
            {
                // Restores the three-merchant Base64 settings and waits for the reload, even after
                // a failed assertion.
                EnsureMerchants();
            }
        }
    }
}
