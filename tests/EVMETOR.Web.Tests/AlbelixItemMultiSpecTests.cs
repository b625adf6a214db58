/*
 * Exercises the multi-spec actions over t_bak_multiSpec, where each row links a base item_no to a
 * spec_item_no with a short name, status and operator. Spec seeds rows directly, and SpecId and
 * SpecCount read them back. AddSpec takes a batch whose bakSaveMode per row selects add, update or
 * delete. One test calls ItemMultiSpecAppService without HTTP to check its State after an earlier
 * failure on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EVMETOR.ALBELIX.Application.Bas;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVMETOR.Web.Tests
{
    /// <summary>
    /// A4 AddSpec、A5 GetSpec、A6 GetSpecDetail、A7 Delete：商品多规格
    /// </summary>
    [Collection("Albelix")]
    public class AlbelixItemMultiSpecTests : AlbelixTest
    {
        static int SpecId(string itemNo, string specItemNo)
        {
            // If no row matches, Scalar returns null and Convert.ToInt32 turns that into 0.
            return Convert.ToInt32(Scalar("SELECT Id FROM t_bak_multiSpec WHERE item_no = @p0 AND spec_item_no = @p1", itemNo, specItemNo));
        }

        static long SpecCount(string itemNo)
        {
            return Convert.ToInt64(Scalar("SELECT COUNT(*) FROM t_bak_multiSpec WHERE item_no = @p0", itemNo));
        }

        static void Spec(string itemNo, string specItemNo, string easyName)
        {
            // Seeded rows get status '1' and OperId directly, so no sign-in is needed to create
            // them.
            Exec("INSERT INTO t_bak_multiSpec (item_no, spec_item_no, spec_item_easyname, status, oper, updated) VALUES (@p0, @p1, @p2, '1', @p3, @p4)",
                itemNo, specItemNo, easyName, OperId, DateTime.Now);
        }

        [Fact]
        public void A4_AddSpec_saves_the_rows_stamped_with_the_signed_in_operator()
        {
            // The sign-in is required because the request body carries no operator; the saved oper
            // comes from the session's GlobalVar.
            SignIn("S4" + U);
            string item = "MS4" + U;
            var data = PostOk("ItemMultiSpec/AddSpec", new
            {
                add_data = new[]
                {
                    new { item_no = item, spec_item_no = item + "-6", spec_item_easyname = "6寸", status = "1", bakSaveMode = "add" },
                    new { item_no = item, spec_item_no = item + "-8", spec_item_easyname = "8寸", status = "1", bakSaveMode = "add" }
                }
            });
            Assert.Equal(2, (int)data["addNum"]);
            // Both rows were stored: 2 rows posted, 2 rows found.
            Assert.Equal(2L, SpecCount(item));
            Assert.Equal("8寸", Scalar("SELECT spec_item_easyname FROM t_bak_multiSpec WHERE spec_item_no = @p0", item + "-8"));
            Assert.Equal(OperId, Scalar("SELECT oper FROM t_bak_multiSpec WHERE spec_item_no = @p0", item + "-6"));
        }

        [Fact]
        public void A5_GetSpec_lists_the_items_that_have_specs_matching_the_keyword()
        {
            string item = "MS5" + U;
            // The name ends with U, so the keyword below matches only this run's item.
            Item(item, "多规格慕斯" + U, 30m);
            Spec(item, item + "-6", "6寸");
            Spec(item, item + "-8", "8寸");

            var rows = PostOk("ItemMultiSpec/GetSpec", new { searchStr = "慕斯" + U });
            // Two spec rows exist but one row comes back: the list is per base item, not per spec.
            var row = rows.Single();
            Assert.Equal(item, (string)row["item_no"]);
            Assert.Equal("多规格慕斯" + U, (string)row["item_name"]);
        }

        [Fact]
        public void A6_GetSpecDetail_joins_each_spec_row_to_its_spec_item()
        {
            string item = "MS6" + U;
            // Only the spec items are in t_bd_item_info; the base item is never inserted.
            Item(item + "-6", "六寸", 58m);
            Item(item + "-8", "八寸", 78m);
            Spec(item, item + "-6", "小");
            Spec(item, item + "-8", "大");

            var all = PostOk("ItemMultiSpec/GetSpecDetail", new { item_no = item, searchStr = "" });
            Assert.Equal(2, all.Count());
            // "八" appears only in the spec item's name "八寸", not in its short name "大". The search
            // is therefore matched against the spec item name.
            var big = PostOk("ItemMultiSpec/GetSpecDetail", new { item_no = item, searchStr = "八" }).Single();
            Assert.Equal(item + "-8", (string)big["spec_item_no"]);
            Assert.Equal("大", (string)big["spec_item_easyname"]);
            // sale_price is the price of the spec item in t_bd_item_info.
            Assert.Equal(78m, (decimal)big["sale_price"]);
        }

        [Fact]
        public void A7_Delete_removes_the_spec_row_by_id()
        {
            string item = "MS7" + U;
            Spec(item, item + "-6", "6寸");
            Spec(item, item + "-8", "8寸");

            PostOk("ItemMultiSpec/Delete", new { id = SpecId(item, item + "-6") });
            Assert.Equal(1L, SpecCount(item));
            Assert.Null(Scalar("SELECT Id FROM t_bak_multiSpec WHERE spec_item_no = @p0", item + "-6"));
        }

        /// <summary>同一服务实例上一次调用失败后，成功的列表与明细仍报成功</summary>
        [Fact]
        public void A_listing_after_a_failed_call_on_the_same_service_reports_success()
        {
            string item = "MS9" + U;
            Item(item + "-6", "六寸", 58m);
            Spec(item, item + "-6", "小");
            // Used directly, with no request and no session, and disposed at the end of the block.
            using (var service = new ItemMultiSpecAppService())
            {
                // A null argument makes the call fail with State false; the next call on the same
                // instance must still succeed.
                Assert.False(service.GetSpecMaster(null).State);
                var master = service.GetSpecMaster(new Dictionary<string, JToken> { { "searchStr", item } });
                Assert.True(master.State, master.Msg);
                Assert.Equal(1, ((DataTable)master.Data).Rows.Count);

                Assert.False(service.GetSpecDetail(null).State);
                var detail = service.GetSpecDetail(new Dictionary<string, JToken> { { "searchStr", "" }, { "item_no", item } });
                Assert.True(detail.State, detail.Msg);
                Assert.Equal(1, ((DataTable)detail.Data).Rows.Count);
            }
        }

        /// <summary>
        /// 一批中新增、修改、删除各自生效；计数：addNum 为整批行数，updateNum、deleteNum 为各自行数，errorNum 为 0
        /// </summary>
        [Fact]
        public void A_mixed_batch_adds_updates_deletes_and_counts_them()
        {
            SignIn("S8" + U);
            string item = "MS8" + U;
            Spec(item, item + "-6", "6寸");
            Spec(item, item + "-8", "8寸");
            // The Ids are read before the batch so that the update and delete rows can name them.
            int keep = SpecId(item, item + "-6"), drop = SpecId(item, item + "-8");

            var data = PostOk("ItemMultiSpec/AddSpec", new
            {
                add_data = new object[]
                {
                    new { item_no = item, spec_item_no = item + "-10", spec_item_easyname = "10寸", status = "1", bakSaveMode = "add" },
                    new { item_no = item, spec_item_no = item + "-12", spec_item_easyname = "12寸", status = "1", bakSaveMode = "add" },
                    new { Id = keep, item_no = item, spec_item_no = item + "-6", spec_item_easyname = "六寸", status = "0", bakSaveMode = "update" },
                    new { Id = drop, item_no = item, spec_item_no = item + "-8", bakSaveMode = "delete" }
                }
            });
            // 2 adds + 1 update + 1 delete = 4 rows in the batch.
            Assert.Equal(4, (int)data["addNum"]);
            Assert.Equal(1, (int)data["updateNum"]);
            Assert.Equal(1, (int)data["deleteNum"]);
            Assert.Equal(0, (int)data["errorNum"]);

            // 2 seeded + 2 added − 1 deleted = 3 rows.
            Assert.Equal(3L, SpecCount(item));
            Assert.Equal("六寸", Scalar("SELECT spec_item_easyname FROM t_bak_multiSpec WHERE Id = @p0", keep));
            Assert.Equal("0", Scalar("SELECT status FROM t_bak_multiSpec WHERE Id = @p0", keep));
            Assert.Null(Scalar("SELECT Id FROM t_bak_multiSpec WHERE spec_item_no = @p0", item + "-8"));
        }
    }
}
