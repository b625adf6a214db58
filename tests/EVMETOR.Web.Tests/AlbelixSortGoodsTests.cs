/*
 * Runs the central distribution flow in one test. Three approved requisitions are seeded for one
 * shop, one of them already expired. The test lists them, reads their lines, saves a distribution
 * sheet from those lines, and checks that the shop sees only its own sheet.
 */
using System;
using System.Linq;
using Xunit;

namespace EVMETOR.Web.Tests
{
    /// <summary>
    /// A10 中央分货：有效的门店要货单、其明细、生成分货单用的要货数据、保存分货单、分货单列表
    /// </summary>
    [Collection("Albelix")]
    public class AlbelixSortGoodsTests : AlbelixTest
    {
        [Fact]
        public void A10_requisitions_are_listed_and_distributed_on_one_sheet()
        {
            // pm1 and pm2 are valid until tomorrow; expired's valid_date is yesterday.
            string shop = "M10" + U, pm1 = "DY1" + U, pm2 = "DY2" + U, expired = "DY3" + U;
            Branch(shop, "0");
            Item("G10A" + U, "可颂", 6m);
            Item("G10B" + U, "贝果", 7m);
            DateTime now = DateTime.Now;
            Exec("INSERT INTO t_pm_sheet_master (sheet_no, trans_no, branch_no, approve_flag, valid_date, oper_date) VALUES (@p0, 'DY', @p3, '1', @p4, @p5), (@p1, 'DY', @p3, '1', @p4, @p5), (@p2, 'DY', @p3, '1', @p6, @p5)",
                pm1, pm2, expired, shop, now.AddDays(1), now, now.AddDays(-1));
            // pm1 has 10 of A and 5 of B, and pm2 has 4 of A, giving 3 lines in all.
            Exec("INSERT INTO t_pm_sheet_detail (sheet_no, item_no, real_qty, valid_price, sub_amt) VALUES (@p0, @p2, 10, 6, 60), (@p0, @p3, 5, 7, 35), (@p1, @p2, 4, 6, 24)",
                pm1, pm2, "G10A" + U, "G10B" + U);
            SignIn("C10" + U);

            // Other runs' sheets can fall inside the two-day window, so the list is cut down to
            // sheets ending with this run's U.
            var masters = PostOk("SortGoods/GetPmMaster", new { beginTime = now.ToString("yyyy-MM-dd HH:mm:ss"), endTime = now.AddDays(2).ToString("yyyy-MM-dd HH:mm:ss") })
                .Where(m => ((string)m["sheet_no"]).EndsWith(U)).ToList();
            // expired shares the same oper_date but has a past valid_date, and it is left out.
            Assert.Equal(new[] { pm1, pm2 }, masters.Select(m => (string)m["sheet_no"]).OrderBy(s => s));
            Assert.Equal("机构" + shop, (string)masters[0]["branch_name"]);

            var lines = PostOk("SortGoods/GetPmDetailInfo", new { sheet_no = pm1 });
            Assert.Equal(new[] { "可颂:10", "贝果:5" }, lines.Select(l => (string)l["item_name"] + ":" + (decimal)l["real_qty"]).OrderBy(s => s));

            // Both sheet numbers go in one value, joined by a comma with the second in single
            // quotes. The result holds pm1's 2 lines plus pm2's 1 line.
            var yh = PostOk("SortGoods/GetYhInfo", new { sheet_no = pm1 + ",'" + pm2 + "'" });
            Assert.Equal(3, yh.Count());
            Assert.All(yh, l => Assert.Equal("机构" + shop, (string)l["branch_name"]));

            // Each line is distributed in full, with fh_num equal to its requested quantity.
            PostOk("SortGoods/SaveFhSheet", new
            {
                data = yh.Select(l => new { sheet_no = (string)l["sheet_no"], branch_no = shop, item_no = (string)l["item_no"], fh_num = (decimal)l["real_qty"] })
            });
            var flowNo = (string)Scalar("SELECT flow_no FROM t_bak_fenhuo WHERE sheet_no = @p0", pm2);
            // The flow number is "FH", then the signed-in branch code (C10 + U), then the
            // six-digit yyMMdd of today.
            Assert.StartsWith("FHC10" + U + now.ToString("yyMMdd"), flowNo);
            // All three lines land under one flow number.
            Assert.Equal(3L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM t_bak_fenhuo WHERE flow_no = @p0", flowNo)));
            // pm1's lines add up to 10 + 5 = 15.
            Assert.Equal(15m, Convert.ToDecimal(Scalar("SELECT SUM(fh_num) FROM t_bak_fenhuo WHERE sheet_no = @p0", pm1)));

            // 门店只看到自己的分货单
            Exec("INSERT INTO t_bak_fenhuo (flow_no, sheet_no, branch_no, item_no, fh_num, created) VALUES (@p0, @p1, @p2, @p3, 1, @p4)",
                "FHX10" + U, pm1, "N10" + U, "G10A" + U, now);
            // Switching to the shop replaces HttpContext.Current with a fresh session.
            SignIn(shop);
            var sheets = PostOk("SortGoods/GetFhInfo", new { });
            Assert.Single(sheets, s => (string)s["flow_no"] == flowNo);
            // The row seeded under branch N10 is hidden from this shop even though it references
            // the shop's pm1.
            Assert.DoesNotContain(sheets, s => (string)s["flow_no"] == "FHX10" + U);
        }
    }
}
