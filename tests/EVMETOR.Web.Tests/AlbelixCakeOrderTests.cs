/*
 * Builds cake orders directly in the database and drives the cake-order actions against them.
 * Order writes an item, a sale line and a flow row, all under one sheet number with flow_id 1.
 * Flow, Sale and LastLog read back what an update wrote, including the documents linked from the
 * sale line's relation_* columns. Each test signs in as the branch whose rights it exercises
 * before posting.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVMETOR.Web.Tests
{
    /// <summary>
    /// A1 GetCakeOrder、A2 GetCakeFlows、A3 UpdateCakeFlowsState（状态 1、2、4、5 及其单据，机构检查）
    /// </summary>
    [Collection("Albelix")]
    public class AlbelixCakeOrderTests : AlbelixTest
    {
        /// <summary>
        /// 一张蛋糕预订：销售明细 + 流程。返回预订单号。
        /// 机构：生产中心 F（trade_type 5）做蛋糕，门店 G 接单；d_branch_no、deal_branch_no 以 F 开头。
        /// </summary>
        static string Order(string tag, string factory, string shop, string deliverBranch, string dealType = "0", string makeState = "0", string deliveryState = null)
        {
            // The tag follows U so that one search can match both of a test's orders. With U
            // "12345678" and tag "A1W", the result is "YD12345678A1W", and searching for U + "A1"
            // matches it.
            string sheetNo = "YD" + U + tag;
            string itemNo = "CK" + tag + U;
            Item(itemNo, "生日蛋糕" + tag, 88m);
            // Quantity 2 at price 88 gives sale_money 176, which both A1 and the DO sheet check.
            Exec("INSERT INTO t_rm_order_saleflow (flow_no, flow_id, item_no, sale_qnty, sale_price, sale_money, g_branch_no, d_branch_no, maf_price_memo) VALUES (@p0, 1, @p1, 2, 88, 176, @p2, @p3, N'写字')",
                sheetNo, itemNo, shop, deliverBranch);
            // With deliveryState null, delevery_state stays NULL; the pickup case expects it to
            // stay that way after finishing.
            Exec("INSERT INTO t_CustomMake_flow (sheet_no, flow_id, item_no, real_qty, deal_branch_no, deal_type, make_state, delevery_state) VALUES (@p0, 1, @p1, 2, @p2, @p3, @p4, @p5)",
                sheetNo, itemNo, factory, dealType, makeState, deliveryState);
            return sheetNo;
        }

        static object Flow(string sheetNo, string column)
        {
            // The column name is spliced into the SQL text and only the sheet number is a
            // parameter. flow_id 1 matches the single flow row Order inserts.
            return Scalar("SELECT " + column + " FROM t_CustomMake_flow WHERE sheet_no = @p0 AND flow_id = 1", sheetNo);
        }

        static object Sale(string sheetNo, string column)
        {
            return Scalar("SELECT " + column + " FROM t_rm_order_saleflow WHERE flow_no = @p0 AND flow_id = 1", sheetNo);
        }

        static string LastLog(string sheetNo)
        {
            // Sorting by id descending and taking the first row yields the newest log entry.
            return (string)Scalar("SELECT log_content FROM t_CustomMake_flow_log WHERE sheet_no = @p0 ORDER BY id DESC", sheetNo);
        }

        static JObject Update(string sheetNo, int state)
        {
            return Post("CakeOrder/UpdateCakeFlowsState", new { sheet_no = sheetNo, flow_id = 1, state = state.ToString() });
        }

        static void UpdateOk(string sheetNo, int state)
        {
            // Update returns the response even when it is refused, so refusal tests can inspect
            // State and Msg. This wrapper insists on success.
            var r = Update(sheetNo, state);
            Assert.True((bool)r["State"], (string)r["Msg"]);
        }

        [Fact]
        public void A1_GetCakeOrder_lists_the_order_lines_in_the_chosen_flow_state()
        {
            SignIn("F1" + U);
            // The waiting order keeps make_state 0, and the second order is already at make_state
            // 1.
            string waiting = Order("A1W", "F1" + U, "G1" + U, "F1" + U);
            Order("A1M", "F1" + U, "G1" + U, "F1" + U, makeState: "1");

            // orderStateIndex 1：待制作（make_state 0）；单号包含 U + "A1" 的两张中只有一张待制作
            var data = PostOk("CakeOrder/GetCakeOrder", new { sheet_no = U + "A1", orderStateIndex = 1, pagesize = 10, pageindex = 1 });
            // A count of 1 shows the make_state 1 order was filtered out by orderStateIndex.
            Assert.Equal(1, (int)data["totalRecords"]);
            var line = data["data"].Single();
            Assert.Equal(waiting, (string)line["sheet_no"]);
            Assert.Equal("0", (string)line["make_state"]);
            Assert.Equal(176m, (decimal)line["sale_money"]);
            Assert.Equal("G1" + U, (string)line["g_branch_no"]);
        }

        [Fact]
        public void A2_GetCakeFlows_returns_the_flow_with_its_logs()
        {
            SignIn("F2" + U);
            string sheetNo = Order("A2", "F2" + U, "G2" + U, "F2" + U);
            Exec("INSERT INTO t_CustomMake_flow_log (sheet_no, flow_id, title, log_content, operid, updated) VALUES (@p0, 1, N'下单', N'门店下单', @p1, @p2)",
                sheetNo, OperId, DateTime.Now);

            // The flow in this order has one log row, inserted directly above.
            var data = PostOk("CakeOrder/GetCakeFlows", new { sheet_no = sheetNo, pagesize = 10, pageindex = 1 });
            Assert.Equal(1, (int)data["totalRecords"]);
            var flow = data["data"][0];
            Assert.Equal(sheetNo, (string)flow["flow"]["sheet_no"]);
            Assert.Equal("F2" + U, (string)flow["flow"]["deal_branch_no"]);
            Assert.Equal("门店下单", (string)flow["logs"].Single()["log_content"]);
        }

        /// <summary>
        /// 店间调拨的蛋糕走完全程：1 开始制作（裱花单 MC）、2 制作完成（待配送）、4 确认送出（已审核的直调出库单 DO）、
        /// 5 配送完成（直调入库单 DI）
        /// </summary>
        [Fact]
        public void A3_UpdateCakeFlowsState_walks_states_1_2_4_5_with_their_sheets()
        {
            string factory = "F3" + U, shop = "G3" + U;
            // The factory is given trade_type 5 and the shop trade_type 0.
            Branch(factory, "5");
            Branch(shop, "0");
            SignIn(factory);
            // The order is taken at shop and made at factory; the delivery branch is factory +
            // "01". The state 2 step below expects inter-branch delivery for this case.
            string sheetNo = Order("A3", factory, shop, factory + "01");

            UpdateOk(sheetNo, 1);
            Assert.Equal("1", Flow(sheetNo, "make_state"));
            // Starting production stamps the signed-in operator on the flow.
            Assert.Equal(OperId, Flow(sheetNo, "start_oper_id"));
            string mc = (string)Sale(sheetNo, "relation_mcid");
            Assert.StartsWith("MC" + factory, mc);
            Assert.Equal("MC", Scalar("SELECT trans_no FROM t_im_sheet_master WHERE sheet_no = @p0", mc));
            // The MC detail copies the ordered quantity of 2.
            Assert.Equal(2m, Scalar("SELECT real_qty FROM t_im_sheet_detail WHERE sheet_no = @p0 AND flow_id = 1", mc));
            Assert.Contains("自动生成裱花单：" + mc, LastLog(sheetNo));

            UpdateOk(sheetNo, 2);
            Assert.Equal("2", Flow(sheetNo, "make_state"));
            // delevery_state "0" marks the cake as awaiting delivery.
            Assert.Equal("0", Flow(sheetNo, "delevery_state"));
            Assert.Contains("店间调拨待配送", LastLog(sheetNo));

            UpdateOk(sheetNo, 4);
            Assert.Equal("1", Flow(sheetNo, "delevery_state"));
            string doNo = (string)Sale(sheetNo, "relation_doid");
            Assert.StartsWith("DO", doNo);
            Assert.Equal("1", Scalar("SELECT approve_flag FROM t_im_sheet_master WHERE sheet_no = @p0", doNo));
            // The DO goes to the ordering shop (g_branch_no), not to d_branch_no, and carries the
            // full 176.
            Assert.Equal(shop, Scalar("SELECT d_branch_no FROM t_im_sheet_master WHERE sheet_no = @p0", doNo));
            Assert.Equal(176m, Scalar("SELECT sub_amt FROM t_im_sheet_detail WHERE sheet_no = @p0", doNo));

            UpdateOk(sheetNo, 5);
            Assert.Equal("2", Flow(sheetNo, "delevery_state"));
            Assert.Equal(OperId, Flow(sheetNo, "arrive_oper_id"));
            string diNo = (string)Sale(sheetNo, "relation_diid");
            // The DI number begins with the receiving shop's code.
            Assert.StartsWith("DI" + shop, diNo);
            // voucher_no links the DI back to the DO it receives.
            Assert.Equal(doNo, Scalar("SELECT voucher_no FROM t_im_sheet_master WHERE sheet_no = @p0", diNo));
            // Order writes no log rows, so 4 means exactly one per update: states 1, 2, 4 and 5.
            Assert.Equal(4L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM t_CustomMake_flow_log WHERE sheet_no = @p0", sheetNo)));
        }

        /// <summary>制作（状态 1、2）只许处理机构操作，其他机构只能审阅；配送（4、5）不受此限；找不到的流程被拒</summary>
        [Fact]
        public void Only_the_dealing_branch_may_move_the_making_states()
        {
            string factory = "F4" + U;
            // Made at factory and already finished, with delevery_state 0, so the delivery step
            // can be tried.
            string sheetNo = Order("BR", factory, "G4" + U, factory, makeState: "2", deliveryState: "0");
            // Sets the ordering branch equal to the delivery branch. The test then expects
            // dispatch (state 4) to create no DO sheet.
            Exec("UPDATE t_rm_order_saleflow SET g_branch_no = d_branch_no WHERE flow_no = @p0", sheetNo);
            // Signed in as G4, which is not the flow's deal_branch_no.
            SignIn("G4" + U);

            var refused = Update(sheetNo, 1);
            Assert.False((bool)refused["State"]);
            Assert.Equal("当前门店无操作权限，只能审阅流程", (string)refused["Msg"]);
            Assert.False((bool)Update(sheetNo, 2)["State"]);
            // Both refusals left make_state at 2.
            Assert.Equal("2", Flow(sheetNo, "make_state"));

            UpdateOk(sheetNo, 4);
            Assert.Equal("1", Flow(sheetNo, "delevery_state"));
            Assert.Null(Sale(sheetNo, "relation_doid"));

            // This sheet number was never inserted, so even a delivery state is refused.
            var missing = Update("YDNONE" + U, 4);
            Assert.False((bool)missing["State"]);
            Assert.Equal("未找到更新单据", (string)missing["Msg"]);
        }

        /// <summary>制作完成时：同店自取不需配送；送货上门（deal_type 1）待配送</summary>
        [Fact]
        public void Finishing_a_cake_asks_for_delivery_only_across_branches_or_to_an_address()
        {
            string factory = "F5" + U;
            SignIn(factory);
            // Taken, made and delivered at the same branch, with deal_type 0.
            string pickup = Order("SP", factory, factory, factory, makeState: "1");
            string toAddress = Order("SA", factory, factory, factory, dealType: "1", makeState: "1");

            UpdateOk(pickup, 2);
            // Finishing leaves delevery_state NULL, rather than setting it to "0".
            Assert.Null(Flow(pickup, "delevery_state"));
            Assert.Contains("不需配送", LastLog(pickup));

            UpdateOk(toAddress, 2);
            Assert.Equal("0", Flow(toAddress, "delevery_state"));
            Assert.Contains("用户地址待配送", LastLog(toAddress));
        }
    }
}
