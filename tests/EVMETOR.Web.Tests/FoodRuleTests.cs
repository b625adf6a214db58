// The rules the Food jobs rest on, related cases grouped: MST against XSK by merchant number, a
// stopped or unknown merchant, special prices by weekday and time of day, half portions and sold-out
// dishes on submit, CanSubmit's 30-second table lock, and payment through the pay stand-in.
using System;
using System.Linq;
using System.Net;
using System.Threading;
using EvmetorPayCore;
using Newtonsoft.Json.Linq;
using Xunit;
using static EVMETOR.Web.Tests.FoodApp;

// 请求与 WebSocket 均同步等待结果，测试保持顺序执行
#pragma warning disable xUnit1031

namespace EVMETOR.Web.Tests
{
    [Collection("Food")]
    public class FoodRuleTests
    {
        public FoodRuleTests()
        {
            // Starts each test from the three-merchant settings.
            EnsureMerchants();
        }

        [Fact]
        public void MerchantNumberChoosesTheMstOrXskDatabase()
        {
            // XSK 的买赠没有下发门店（左连接门店为空）：不属于任何门店，菜单照常
            string shop = Id("S201"), dish = Id("A201"), table = Id("T201");
            // The same shop and dish numbers exist in both databases with different names and
            // prices, so the answer shows which database served it.
            MstDish(shop, dish, "MST菜", 10m);
            Sql("EVMETOR_XSK", @"INSERT INTO cybr_bt_dish_type SELECT 'T1', N'热菜' WHERE NOT EXISTS (SELECT 1 FROM cybr_bt_dish_type WHERE ch_typeno='T1');
INSERT INTO cybr_bt_dish_series SELECT 'E1', N'中餐' WHERE NOT EXISTS (SELECT 1 FROM cybr_bt_dish_series WHERE ch_seriesno='E1');
INSERT INTO cybr_bt_dish (ch_dishno, vch_dishname, ch_halfflag, ch_suitflag, ch_typeno, ch_seriesno, ch_stopflag, ch_curflag) VALUES (@p1, N'XSK菜', 'N', 'N', 'T1', 'E1', 'N', 'N');
INSERT INTO t_hq_dish_price VALUES (@p0, @p1, '', 20);
INSERT INTO t_hq_dish_download VALUES (@p0, @p1, '');
INSERT INTO t_hq_branch_info (ch_branchno, vch_company, vch_business_mode, saoMaAssistant_address) VALUES (@p0, N'XSK店', '1', '127.0.0.1');
INSERT INTO cyhq_bt_dish_present (ch_dishno, vch_spec, ch_presentno, vch_pre_spec, num_num, dt_begin, dt_end, dt_begintime, dt_endtime, ch_state) VALUES (@p1, '', @p1, '', 1, @p2, @p3, @p2, @p3, 'N');", shop, dish, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
            foreach (var m in new[] { Tuple.Create(MST, "MST菜", 10m), Tuple.Create(XSK, "XSK菜", 20m) })
            {
                // Index 1 is the first dish after the type heading.
                var row = Call("Dish/ShopDishes" + Query(m.Item1, shop), new { })["Data"][1];
                Assert.Equal(m.Item2, (string)row["Name"]);
                Assert.Equal(m.Item3, (decimal)row["Price"]);
            }
            // XSK 的单子进 XSK 库（pr_smdc_order_dish_proc_mid 转入队列）
            Assert.True((bool)Call("Order/Confirm" + Query(XSK, shop, table, "u201"), Order(null, dish, 1, 20m, "N"))["Success"]);
            // The order produced one queue row in XSK and none in MST's order table.
            Assert.Equal(1, N("EVMETOR_XSK", "SELECT COUNT(*) FROM cyhq_u_tmp_orderdish_qu WHERE ch_tableno = @p0", table));
            Assert.Equal(0, N("EVMETOR_MST", "SELECT COUNT(*) FROM wxsf_order_dish WHERE tableno = @p0", table));
        }

        static int N(string db, string sql, params object[] args)
        {
            // Convert.ToInt32(null) is 0, so no result counts as zero.
            return Convert.ToInt32(Sql(db, sql, args));
        }

        /// <summary>
        /// STOPPED is in the settings with state false; NOSUCH is absent. Both get 500 with the
        /// message in the body, visible thanks to IncludeErrorDetailPolicy.Always.
        /// </summary>
        [Theory]
        [InlineData(STOPPED, "已停用")]
        [InlineData("NOSUCH", "未能找到其数据库连接")]
        public void StoppedOrUnknownMerchantIsRefused(string merchant, string message)
        {
            var response = Send("Shop/Name/S1" + Query(merchant, "S1"));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains(message, response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SpecialPriceFollowsWeekdayAndTimeOfDay()
        {
            var shop = Id("S203");
            var now = DateTime.Now;
            // DayOfWeek numbers Sunday as 0, matching days[0], which is bound to ch_sun.
            var today = (int)now.DayOfWeek;
            // 今天可用、仅明天可用、今天但时段已过
            var cases = new[] { Tuple.Create("A", today, now.Date.AddSeconds(86399)), Tuple.Create("B", (today + 1) % 7, now.Date.AddSeconds(86399)), Tuple.Create("C", today, now.Date.AddSeconds(1)) };
            foreach (var c in cases)
            {
                var days = Enumerable.Range(0, 7).Select(d => d == c.Item2 ? "Y" : "N").ToArray();
                MstDish(shop, Id(c.Item1 + "203"), c.Item1, 10m);
                // The shop row takes MAX(int_flowID), which is the row just inserted when nothing
                // else inserts in between.
                Sql("EVMETOR_MST", @"INSERT INTO OM_SpecialPrice (ch_dishno, vch_spec, num_price1, dt_begin, dt_end, dt_starttime, dt_endtime, ch_sun, ch_mon, ch_tues, ch_wed, ch_thurs, ch_friday, ch_sat, ch_state, ch_m_typeno, dt_operdate)
VALUES (@p0, '', 8, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, 'N', 'N', @p1);
INSERT INTO OM_SpecialPriceShop SELECT MAX(int_flowID), @p12 FROM OM_SpecialPrice", Id(c.Item1 + "203"), now.AddDays(-1), now.AddDays(1), now.Date, c.Item3,
                    days[0], days[1], days[2], days[3], days[4], days[5], days[6], shop);
            }
            var menu = (JArray)Call("Dish/ShopDishes" + Query(MST, shop), new { })["Data"];
            Assert.Equal("topDiscount", (string)menu[0]["ID"]);
            // Skip(2) passes topDiscount and the type heading. Only A gets the special price 8.
            Assert.Equal(new[] { 8m, 10m, 10m }, menu.Skip(2).Select(m => (decimal)m["Price"]));
            Assert.Equal(new[] { "特价", null, null }, menu.Skip(2).Select(m => (string)m["DiscountInfo"]));
            Assert.Equal(10m, (decimal)menu[2]["OldPrice"]);
        }

        [Fact]
        public void SubmitSplitsHalfPortionsAndRefusesSoldOutDishes()
        {
            string shop = Id("S204"), table = Id("T204"), half = Id("H204"), soldOut = Id("X204"), q = Query(MST, shop, table, "u204");
            // 3 half-flagged portions at 20.
            Assert.True((bool)Call("Order/Confirm" + q, Order(null, half, 3, 20m, "Y"))["Success"]);
            var orderNo = Sql("EVMETOR_MST", "SELECT orderno FROM wxsf_order_dish WHERE tableno = @p0", table);
            var rows = Rows("EVMETOR_MST", "SELECT ordernum, saleprice, special FROM wxsf_order_detail WHERE orderno = @p0 ORDER BY int_id", orderNo);
            // Split into 2 full at 20 and 1 half at 10 marked H; "2@20N" is the formatted first
            // row.
            Assert.Equal(new[] { "2@20N", "1@10H" }, rows.Select(r => string.Format("{0:0.##}@{1:0.##}{2}", Convert.ToDecimal(r[0]), Convert.ToDecimal(r[1]), r[2])));

            // This U_dish_warn row makes soldOut refused for this shop.
            Sql("EVMETOR_MST", "INSERT INTO U_dish_warn VALUES (@p0, @p1, '', 0, '1', NULL)", shop, soldOut);
            var response = Send("Order/Confirm" + q, Order(null, half, 1, 20m, "N", soldOut, 1, 5m, "N"));
            Assert.Contains("已售罄", response.Content.ReadAsStringAsync().Result);
            // The whole order was refused: the table still has just one order.
            Assert.Equal(1, N("EVMETOR_MST", "SELECT COUNT(*) FROM wxsf_order_dish WHERE tableno = @p0", table));
        }

        [Theory]
        [InlineData("0", 1, "/OrderConfirm?shopno={0}&orderno={1}")]
        [InlineData("1", 0, "/OrderFinish?shopno={0}&tableno={2}&billno=B{2}&payno=ALI-{3}")]
        public void PaymentIsUnpaidUntilMarkedThenTheCallbackCompletesTheOrderOnce(string afterPay, int queued, string posCall)
        {
            // afterPay is part of the ids, so the two cases use different shops and tables.
            string shop = Id("S206" + afterPay), table = Id("T206" + afterPay), q = Query(MST, shop, table, "u" + table);
            var pay = FoodJobTests.StartPay(shop, table, afterPay);
            Assert.Equal(0, (int)Call("Order/EvmetorPayState/" + pay.Item2 + q)["Data"]);
            var notify = new { body = new JObject { ["out_trade_no"] = pay.Item2, ["pay_result"] = "TRADE_SUCCESS", ["pay_way"] = "ALI" }.ToString() };
            // 易付Pay 未确认支付前的通知不改订单
            Call("Order/PayCallback" + q, notify);
            PayMain.MarkPaid(pay.Item2, "ALI");
            Assert.Equal(1, (int)Call("Order/EvmetorPayState/" + pay.Item2 + q)["Data"]);
            // Paid on the pay side, but the order stays "0" until a callback arrives after the
            // trade is marked paid.
            Assert.Equal("0", (string)Call("Order/OrderState/" + pay.Item2 + q)["Data"]);
            for (int i = 0; i < 2; i++)
            {
                // Both callbacks answer "success"; the asserts below show the order was completed
                // only once.
                Assert.Equal("success", (string)Call("Order/PayCallback" + q, notify));
            }
            Assert.Equal("1", (string)Call("Order/OrderState/" + pay.Item2 + q)["Data"]);
            // 先付：订单转入点菜队列；后付：结清桌台账单。各只一次
            Assert.Equal(queued, N("EVMETOR_MST", "SELECT COUNT(*) FROM cyhq_u_tmp_orderdish_qu WHERE orderno = @p0 AND ch_wxpayno = @p1", pay.Item1, "ALI-" + pay.Item2));
            // Format arguments: {0} shop, {1} order number, {2} table, {3} trade number.
            Assert.Single(PosCalls, c => c.StartsWith(string.Format(posCall, shop, pay.Item1, table, pay.Item2)));
        }
    }

    /// <summary>
    /// 桌台锁只在进程内存中：不入 Food 集合，与其它测试并行等它过期
    /// </summary>
    public class FoodTableLockTests
    {
        [Fact]
        public void CanSubmitLocksTheTableFor30Seconds()
        {
            var table = Id("T205");
            // true means this uuid may submit. The first uuid to ask takes the lock for the table
            // within the shop.
            Func<string, bool> canSubmit = uuid => (bool)Call("Order/HasMemberPaying" + Query(MST, Id("S205"), table, uuid))["Data"];
            Assert.True(canSubmit("first"));
            Assert.False(canSubmit("second"));
            // 另一门店的同号桌台不受此锁
            Assert.True((bool)Call("Order/HasMemberPaying" + Query(MST, Id("S205b"), table, "second"))["Data"]);
            // A Confirm from the locked-out uuid returns this message instead of submitting.
            Assert.Equal("当前桌台已有数据提交中！", (string)Call("Order/Confirm" + Query(MST, Id("S205"), table, "second"), Order(null, "A", 1, 1m, "N"))["Message"]);
            // 31 seconds exceeds the 30-second lock.
            Thread.Sleep(31000);
            Assert.True(canSubmit("second"));
        }
    }
}
