// Tests of the SQL Server stand-in (stubs/SqlServer) through System.Data.SqlClient; the stand-in
// must be running on 127.0.0.1:1433 (the CI starts it).
using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace SqlServer.Tests
{
    public class SqlClientTests
    {
        public const string ConnStr = "Data Source=127.0.0.1,1433;Initial Catalog=SQLSERVER_TESTS;User ID=sa;Password=sa;Persist Security Info=True";

        /// <summary>
        /// Returns an open connection that the caller must dispose. The table name is concatenated
        /// into the SQL, so callers pass only fixed literals.
        /// </summary>
        static SqlConnection Open(string table)
        {
            var c = new SqlConnection(ConnStr);
            c.Open();
            new SqlCommand("DROP TABLE IF EXISTS " + table, c).ExecuteNonQuery();
            new SqlCommand("CREATE TABLE " + table + " (ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, Name nvarchar(50) NOT NULL, Price decimal(18,2), At datetime, Flag bit, Big bigint, Rate float, Data varbinary(max))", c).ExecuteNonQuery();
            return c;
        }

        /// <summary>
        /// Returns whatever SCOPE_IDENTITY() yields as a scalar. Its SQL type is numeric, so the
        /// caller compares the result with decimals such as 1m.
        /// </summary>
        static object Insert(SqlConnection c, string table, string name, decimal price, SqlTransaction tx = null)
        {
            var cmd = new SqlCommand("INSERT INTO " + table + " (Name, Price, At, Flag, Big, Rate, Data) VALUES (@name, @price, @at, @flag, @big, @rate, @data); SELECT SCOPE_IDENTITY()", c, tx);
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@price", price);
            // datetime stores time in steps of about 3.33 ms, which end in .000, .003 or .007. A
            // value of 120 ms sits exactly on a step, so it round-trips unchanged and the reader
            // assertion can require exact equality.
            cmd.Parameters.AddWithValue("@at", new DateTime(2024, 5, 6, 7, 8, 9, 120));
            cmd.Parameters.AddWithValue("@flag", true);
            cmd.Parameters.AddWithValue("@big", 1234567890123L);
            cmd.Parameters.AddWithValue("@rate", 0.25);
            cmd.Parameters.AddWithValue("@data", new byte[] { 1, 2, 3 });
            return cmd.ExecuteScalar();
        }

        [Fact]
        public void PlainSqlClientQueriesInsertsTransactsCallsProceduresAndFills()
        {
            using (var c = Open("t_types"))
            {
                // 参数化查询与 SCOPE_IDENTITY()
                Assert.Equal(1m, Insert(c, "t_types", "甜甜圈", 12.5m));
                Assert.Equal(2m, Insert(c, "t_types", "蛋糕", 3m));
                var cmd = new SqlCommand("SELECT TOP 1 ID, Name, Price, At, Flag, Big, Rate, Data, GETDATE() AS Now FROM dbo.t_types WHERE Name = @name AND Price > @min", c);
                cmd.Parameters.AddWithValue("@name", "甜甜圈");
                // @min is sent as an int and compared against the decimal Price column.
                cmd.Parameters.AddWithValue("@min", 1);
                using (var r = cmd.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(1, r.GetInt32(0));
                    Assert.Equal("甜甜圈", r.GetString(1));
                    // Decimal equality ignores scale, so the stored 12.50 equals 12.5.
                    Assert.Equal(12.50m, r.GetDecimal(2));
                    Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, 120), r.GetDateTime(3));
                    Assert.True(r.GetBoolean(4));
                    Assert.Equal(1234567890123L, r.GetInt64(5));
                    Assert.Equal(0.25, r.GetDouble(6));
                    Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])r[7]);
                    // Compares the server's GETDATE() with the client clock, which assumes both
                    // run on the same machine or on synchronised clocks.
                    Assert.True(Math.Abs((DateTime.Now - r.GetDateTime(8)).TotalMinutes) < 1);
                    Assert.False(r.Read());
                }

                // 事务：提交的留下，回滚的撤销
                var tx = c.BeginTransaction();
                // The committed insert becomes ID 3. The rolled-back insert and the rename of ID 1
                // to "xy" both disappear, leaving 3 rows and the original name.
                Insert(c, "t_types", "kept", 1m, tx);
                tx.Commit();
                tx = c.BeginTransaction();
                Insert(c, "t_types", "dropped", 2m, tx);
                var upd = new SqlCommand("UPDATE t_types SET Name = 'x' + @s WHERE ID = 1", c, tx);
                upd.Parameters.AddWithValue("@s", "y");
                // The UPDATE reports one affected row, since only ID 1 matches.
                Assert.Equal(1, upd.ExecuteNonQuery());
                tx.Rollback();
                Assert.Equal(3, new SqlCommand("SELECT COUNT(*) FROM t_types", c).ExecuteScalar());
                Assert.Equal("甜甜圈", new SqlCommand("SELECT Name FROM t_types WHERE ID = 1", c).ExecuteScalar());

                // 存储过程：按名 RPC 调用（用默认值）与 exec
                new SqlCommand(@"CREATE PROCEDURE pr_t_types_rename @id int, @name nvarchar(50) = 'default'
AS
UPDATE t_types SET Name = @name WHERE ID = @id;
SELECT Name FROM t_types WHERE ID = @id", c).ExecuteNonQuery();
                // A StoredProcedure command calls the procedure by name over RPC. @name is not
                // supplied, so the procedure's default 'default' applies, and its final SELECT
                // supplies the scalar.
                var rpc = new SqlCommand("pr_t_types_rename", c) { CommandType = CommandType.StoredProcedure };
                rpc.Parameters.AddWithValue("@id", 2);
                Assert.Equal("default", rpc.ExecuteScalar());
                // Here the procedure runs through an exec statement, with @id bound and the second
                // argument passed as a literal.
                var exec = new SqlCommand("exec pr_t_types_rename @id, 'by exec'", c);
                exec.Parameters.AddWithValue("@id", 2);
                Assert.Equal("by exec", exec.ExecuteScalar());

                // SqlDataAdapter.Fill
                var dt = new DataTable();
                // The rows are IDs 1 to 3 ordered by ID, so Rows[1] is ID 2, which the exec call
                // renamed. The Price column's decimal(18,2) type maps to a decimal DataColumn.
                new SqlDataAdapter("SELECT ID, Name, Price FROM t_types ORDER BY ID", c).Fill(dt);
                Assert.Equal(3, dt.Rows.Count);
                Assert.Equal(typeof(decimal), dt.Columns["Price"].DataType);
                Assert.Equal("by exec", dt.Rows[1]["Name"]);
            }
        }
    }
}
