/*
 * Tests the raw-material change sheet, which swaps one ingredient for another in recipes. Recipe
 * seeds a product, three raw materials and a BOM. Save creates sheets through the API, and BomCost
 * reads per-ingredient costs back. The first test walks save, list, detail, confirm, price update
 * and delete. The second checks that steps taken out of order are refused and change nothing.
 */
using System;
using System.Linq;
using Xunit;

namespace EVMETOR.Web.Tests
{
    /// <summary>
    /// A9 原料变化单：保存、列表、明细、审核（配方中换原料、刷新成本）、更新商品单价、删除
    /// </summary>
    [Collection("Albelix")]
    public class AlbelixYuanLiaoChangeTests : AlbelixTest
    {
        static object BomCost(string bomNo, string itemNo)
        {
            // Returns null once the ingredient's row has left the BOM.
            return Scalar("SELECT cost_price FROM t_bd_item_bom_detail WHERE bom_no = @p0 AND item_no = @p1", bomNo, itemNo);
        }

        /// <summary>成品 P 的配方：旧原料 2 份、另一原料 1 份，每批出 10 个；新原料价 3</summary>
        static string Recipe(string tag, out string product, out string oldRaw, out string newRaw)
        {
            product = "YP" + tag + U;
            oldRaw = "YR" + tag + U;
            newRaw = "YN" + tag + U;
            string other = "YO" + tag + U, bomNo = "BOM" + tag + U;
            // combine_sta "0" marks the finished product and "9" the raw materials. Confirming a
            // swap to the product is refused.
            Item(product, "吐司" + tag, 10m, null, "0");
            Item(oldRaw, "黄油" + tag, 2m, null, "9");
            Item(newRaw, "新黄油" + tag, 3m, null, "9");
            Item(other, "面粉" + tag, 4m, null, "9");
            // The BOM master starts at cost 0 with a batch output of 10.
            Exec("INSERT INTO t_bd_item_bom_master (bom_no, comb_item_no, Batch_output, cost_price) VALUES (@p0, @p1, 10, 0)", bomNo, product);
            // The old raw material enters at quantity 2 and cost 2; the other raw material at
            // quantity 1 and cost 1.
            Exec("INSERT INTO t_bd_item_bom_detail (bom_no, comb_item_no, item_no, item_qty, cost_price) VALUES (@p0, @p1, @p2, 2, 2), (@p0, @p1, @p3, 1, 1)",
                bomNo, product, oldRaw, other);
            return bomNo;
        }

        static string Save(string itemNo, string newItemNo)
        {
            return (string)PostOk("YuanLiaoChange/Save", new { item_no = itemNo, item_no_new = newItemNo, memo = "换料" })["sheet_no"];
        }

        [Fact]
        public void A9_a_change_sheet_is_saved_listed_confirmed_priced_and_deleted()
        {
            string branch = "Y9" + U, product, oldRaw, newRaw;
            string bomNo = Recipe("A", out product, out oldRaw, out newRaw);
            // A branch price of 10 gives the price update something to overwrite.
            Exec("INSERT INTO t_pc_branch_price (branch_no, item_no, price) VALUES (@p0, @p1, 10)", branch, product);
            SignIn(branch);

            string sheetNo = Save(oldRaw, newRaw);
            // Sheet numbers begin with "RL" and the signed-in branch code.
            Assert.StartsWith("RL" + branch, sheetNo);
            // 后存的单号更大，倒序时排在前面：按单号筛选后第 1 页仍是这张单
            string second = Save(newRaw, oldRaw);
            // The second sheet swaps in the other direction and must get its own number.
            Assert.NotEqual(sheetNo, second);
            // With pagesize 1 and a filter on sheetNo, AllCount 1 shows the filter matched only
            // this sheet.
            var page = PostOk("YuanLiaoChange/GetBomReplaceMasterInfo", new { sheet_no = sheetNo, pagesize = 1, pageindex = 1 });
            Assert.Equal(1, (int)page["AllCount"]);
            var listed = page["list"].Single();
            Assert.Equal("0", (string)listed["approve_flag"]);
            Assert.Equal(OperId, (string)listed["oper_id"]);

            var detail = PostOk("YuanLiaoChange/GetBomReplaceDetailInfo", new { sheet_no = sheetNo }).Single();
            Assert.Equal("黄油A", (string)detail["o_item_name"]);
            Assert.Equal("新黄油A", (string)detail["item_name"]);

            PostOk("YuanLiaoChange/Confirm", new { sheet_no = sheetNo });
            Assert.Equal("1", Scalar("SELECT approve_flag FROM t_bd_item_replace_master WHERE sheet_no = @p0", sheetNo));
            Assert.Equal(OperId, Scalar("SELECT confirm_man FROM t_bd_item_replace_master WHERE sheet_no = @p0", sheetNo));
            // After the confirm, the old raw material's row is gone and the new one takes its
            // place.
            Assert.Null(BomCost(bomNo, oldRaw));
            // The new raw material's cost is its item price of 3. The other raw material's cost
            // moves from 1 to its item price of 4.
            Assert.Equal(3m, BomCost(bomNo, newRaw));
            Assert.Equal(4m, BomCost(bomNo, "YOA" + U));

            // (2 × 3 + 1 × 4) / 10 = 1
            PostOk("YuanLiaoChange/UpdateItemPrice", new { sheet_no = sheetNo });
            // The same unit cost of 1 is written to the BOM master, the product's item price and
            // the branch price.
            Assert.Equal(1m, Scalar("SELECT cost_price FROM t_bd_item_bom_master WHERE bom_no = @p0", bomNo));
            Assert.Equal(1m, Scalar("SELECT price FROM t_bd_item_info WHERE item_no = @p0", product));
            Assert.Equal(1m, Scalar("SELECT price FROM t_pc_branch_price WHERE branch_no = @p0 AND item_no = @p1", branch, product));

            // The second sheet is still unapproved, so it can be deleted, and its detail rows go
            // with it.
            PostOk("YuanLiaoChange/DeleteSheet", new { sheet_no = second });
            Assert.Null(Scalar("SELECT sheet_no FROM t_bd_item_replace_master WHERE sheet_no = @p0", second));
            Assert.Null(Scalar("SELECT sheet_no FROM t_bd_item_replace_detail WHERE sheet_no = @p0", second));
        }

        /// <summary>换成非原料不能审核；未审核的单不能更新单价；已审核的单不能删除</summary>
        [Fact]
        public void Sheets_are_refused_out_of_order()
        {
            string product, oldRaw, newRaw;
            string bomNo = Recipe("B", out product, out oldRaw, out newRaw);
            SignIn("Y9B" + U);

            // The replacement is the product itself, with combine_sta "0".
            string toProduct = Save(oldRaw, product);
            var refused = Post("YuanLiaoChange/Confirm", new { sheet_no = toProduct });
            Assert.False((bool)refused["State"]);
            Assert.Equal(product + "商品类型不是原料,审核失败", (string)refused["Msg"]);
            // The refused confirm left the old cost of 2 in place.
            Assert.Equal(2m, BomCost(bomNo, oldRaw));

            string sheetNo = Save(oldRaw, newRaw);
            // For an unapproved sheet, the call still reports State true but returns "1000" as
            // Data, and the BOM master cost stays at 0.
            Assert.Equal("1000", (string)PostOk("YuanLiaoChange/UpdateItemPrice", new { sheet_no = sheetNo }));
            Assert.Equal(0m, Scalar("SELECT cost_price FROM t_bd_item_bom_master WHERE bom_no = @p0", bomNo));

            PostOk("YuanLiaoChange/Confirm", new { sheet_no = sheetNo });
            // Deleting an approved sheet returns "1000" in the same way, and the sheet remains
            // with approve_flag "1".
            Assert.Equal("1000", (string)PostOk("YuanLiaoChange/DeleteSheet", new { sheet_no = sheetNo }));
            Assert.Equal("1", Scalar("SELECT approve_flag FROM t_bd_item_replace_master WHERE sheet_no = @p0", sheetNo));
        }
    }
}
