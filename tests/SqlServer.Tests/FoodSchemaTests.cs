// Tests of the Food schema scripts (002_EVMETOR/db) as the SQL Server stand-in loads them into
// EVMETOR_MST and EVMETOR_XSK.
using System;
using System.Data.SqlClient;
using Xunit;

namespace SqlServer.Tests
{
    public class FoodSchemaTests
    {
        [Theory]
        [InlineData("EVMETOR_MST", "pr_wxsf_order_dish_proc_mid")]
        [InlineData("EVMETOR_XSK", "pr_smdc_order_dish_proc_mid")]
        public void OrderProcedureMovesTheOrderIntoTheQueueOnce(string db, string proc)
        {
            var orderNo = "SMDC_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            using (var c = new SqlConnection(SqlClientTests.ConnStr.Replace("SQLSERVER_TESTS", db)))
            {
                c.Open();
                var ins = new SqlCommand(@"INSERT INTO dbo.wxsf_order_dish (shopid, branchno, orderno, total_cost, operdate, tableno, is_proc, personnum)
VALUES (@shopid, @branchno, @orderno, @total, @operdate, @tableno, '0', 2)
INSERT INTO dbo.wxsf_order_detail (shopid, orderno, itemno, item_name, ordernum, item_spec, saleprice, operdate)
VALUES (@shopid, @orderno, 'D001', N'宫保鸡丁', 2, '', 28.5, @operdate)", c);
                ins.Parameters.AddWithValue("@shopid", "S1");
                ins.Parameters.AddWithValue("@branchno", "001");
                ins.Parameters.AddWithValue("@orderno", orderNo);
                ins.Parameters.AddWithValue("@total", 57m);
                ins.Parameters.AddWithValue("@operdate", DateTime.Now);
                ins.Parameters.AddWithValue("@tableno", "A1");
                Assert.Equal(2, ins.ExecuteNonQuery());
                for (int i = 0; i < 2; i++)
                {
                    var exec = new SqlCommand(" exec " + proc + " @orderno", c);
                    exec.Parameters.AddWithValue("orderno", orderNo);
                    exec.ExecuteNonQuery();
                }
                var q = new SqlCommand("SELECT ch_tableno, vch_dishname, num_num, num_price FROM cyhq_u_tmp_orderdish_qu WHERE orderno = @orderno", c);
                q.Parameters.AddWithValue("@orderno", orderNo);
                using (var r = q.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal("A1", r.GetString(0));
                    Assert.Equal("宫保鸡丁", r.GetString(1));
                    Assert.Equal(2m, r.GetDecimal(2));
                    Assert.Equal(28.5m, r.GetDecimal(3));
                    Assert.False(r.Read());
                }
                var p = new SqlCommand("SELECT is_proc FROM wxsf_order_dish WHERE orderno = @orderno", c);
                p.Parameters.AddWithValue("@orderno", orderNo);
                Assert.Equal("1", p.ExecuteScalar());
            }
        }
    }
}
