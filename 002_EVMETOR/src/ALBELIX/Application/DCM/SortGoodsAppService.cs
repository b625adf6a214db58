/*
 * Handles central goods distribution: it reads store requisition sheets (t_pm_sheet_master and
 * t_pm_sheet_detail) and writes distribution rows to t_bak_fenhuo. The three read methods each run
 * parameterized SQL on a new SqlConnection built from the repository's connection string. That SQL
 * runs inside a read-uncommitted transaction, and the filled DataTable is returned as Data.
 * SaveFhSheet stamps every row of one call with a single new FH sheet number inside an Entity
 * Framework transaction. GetFhInfo lists the distinct distribution sheet numbers. Each method
 * replaces ir first, and inner failures roll back and rethrow to an outer catch that logs and sets
 * State false with the message.
 */
using EVMETOR.ESHOP5.Application.Core;
using EVMETOR.ESHOP5.Common;
using EVMETOR.ESHOP5.Domain.Common.Contract;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data.Entity;
using EVMETOR.ESHOP5.Entity;
using System.Linq;

namespace EVMETOR.ALBELIX.Application.DCM
{
    /// <summary>
    /// 中央分货相关
    /// </summary>
    public class SortGoodsAppService : BaseAppService
    {
        /// <summary>
        /// Used only by SaveFhSheet, to issue the FH number shared by all rows saved in one call.
        /// </summary>
        private ISheetNoService _sheetNoSrv;
        IResult ir = new IResult();
        public SortGoodsAppService()
        {
            _sheetNoSrv = new EVMETOR.ESHOP5.Domain.Common.Implement.SheetNoService();
        }

        /// <summary>
        /// 获取门店要货单详情
        /// </summary>
        /// <param name="sheet_no"></param>
        /// <returns></returns>
        public IResult GetPmDetailInfo(string sheet_no)
        {
            ir = new IResult();
            try
            {
                // The LEFT JOIN keeps detail lines whose item has no row in t_bd_item_info, with
                // item_name and unit_no null.
                string sql = @"SELECT b.item_name,b.unit_no,a.real_qty FROM dbo.t_pm_sheet_detail AS a
		                                  LEFT JOIN dbo.t_bd_item_info AS b ON a.item_no = b.item_no
		                                  WHERE sheet_no=@sheet_no";
                // A new connection is closed, so Open runs here; the using block below then
                // disposes it on every exit path, including the rethrow.
                SqlConnection conn = new SqlConnection(Repository.Database.Connection.ConnectionString);
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (conn)
                using (SqlTransaction tran = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
                {
                    try
                    {
                        SqlCommand comm = new SqlCommand(sql, conn, tran);
                        // The timeout is in seconds, six minutes here.
                        comm.CommandTimeout = 360;
                        // A null sheet_no is sent as DBNull; since an equality test with NULL is
                        // never true in SQL, the result is then an empty table.
                        comm.Parameters.AddWithValue("@sheet_no", (object)sheet_no ?? DBNull.Value);

                        DataTable dt = new DataTable();
                        SqlDataAdapter da = new SqlDataAdapter(comm);
                        da.Fill(dt);
                        tran.Commit();
                        ir.Data = dt;

                        return ir;
                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        // Rethrowing hands the error to the outer catch, which logs it and fills
                        // the failed result.
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("获取要货单详情", ex);
                ir.State = false;
                ir.Msg = ex.Message;
                return ir;
            }
        }

        /// <summary>
        /// 获取要货单
        /// </summary>
        /// <param name="beginTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public IResult GetPmMaster(string beginTime, string endTime)
        {
            ir = new IResult();
            try
            {
                // Fixed filters: trans_no 'DY', approved sheets only, and valid_date still in the
                // future.
                string sql = @"SELECT b.branch_name,a.* FROM t_pm_sheet_master AS a
		                                  LEFT JOIN dbo.t_bd_branch_info AS b ON a.branch_no=b.branch_no
		                                  WHERE trans_no='DY' AND approve_flag=1 AND a.valid_date > GETDATE() ";
                // The date range is added only when both bounds are non-empty; a single bound is
                // ignored, and BETWEEN includes both ends.
                bool useRange = !string.IsNullOrEmpty(beginTime) && !string.IsNullOrEmpty(endTime);
                if (useRange)
                    sql = sql + " AND a.valid_date BETWEEN @beginTime AND @endTime";

                SqlConnection conn = new SqlConnection(Repository.Database.Connection.ConnectionString);
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (conn)
                using (SqlTransaction tran = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
                {
                    try
                    {
                        SqlCommand comm = new SqlCommand(sql, conn, tran);
                        comm.CommandTimeout = 360;
                        // Parameters are added only when the placeholders were appended above,
                        // keeping the SQL and its parameters in step.
                        if (useRange)
                        {
                            comm.Parameters.AddWithValue("@beginTime", beginTime);
                            comm.Parameters.AddWithValue("@endTime", endTime);
                        }

                        DataTable dt = new DataTable();
                        SqlDataAdapter da = new SqlDataAdapter(comm);
                        da.Fill(dt);
                        tran.Commit();
                        ir.Data = dt;

                        return ir;
                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("获取要货单", ex);
                ir.State = false;
                ir.Msg = ex.Message;
                return ir;
            }
        }

        /// <summary>
        /// 获取要货表数据用于生成分货单
        /// </summary>
        /// <param name="sheet_no"></param>
        /// <returns></returns>
        public IResult GetYhInfo(string sheet_no)
        {
            ir = new IResult();
            try
            {
                // A comma list becomes one parameter per entry: "A001, 'A002'" gives @sheet_no0 =
                // "A001" and @sheet_no1 = "A002" after trimming spaces and single quotes; null or
                // empty input gives a single empty-string parameter.
                string[] sheetNos = (sheet_no ?? string.Empty).Split(',');
                List<string> paramNames = new List<string>();
                for (int i = 0; i < sheetNos.Length; i++)
                {
                    paramNames.Add("@sheet_no" + i);
                }
                // Details are joined to their master sheet and then to the master's branch; fh_num
                // is always an empty string in the result.
                string sql = string.Format(@"SELECT c.sheet_no,c.branch_no,d.branch_name,b.item_no,b.item_name,b.unit_no,a.real_qty,a.valid_price,a.sub_amt,'' AS fh_num,c.valid_date,c.oper_date FROM dbo.t_pm_sheet_detail AS a
					                        LEFT JOIN dbo.t_bd_item_info AS b ON a.item_no = b.item_no
					                        LEFT JOIN dbo.t_pm_sheet_master AS c ON a.sheet_no = c.sheet_no
					                        LEFT JOIN dbo.t_bd_branch_info AS d ON d.branch_no = c.branch_no
					                        WHERE a.sheet_no IN({0})", string.Join(",", paramNames));
                SqlConnection conn = new SqlConnection(Repository.Database.Connection.ConnectionString);
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (conn)
                using (SqlTransaction tran = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
                {
                    try
                    {
                        SqlCommand comm = new SqlCommand(sql, conn, tran);
                        comm.CommandTimeout = 360;
                        for (int i = 0; i < sheetNos.Length; i++)
                        {
                            comm.Parameters.AddWithValue(paramNames[i], sheetNos[i].Trim().Trim('\''));
                        }

                        DataTable dt = new DataTable();
                        SqlDataAdapter da = new SqlDataAdapter(comm);
                        da.Fill(dt);
                        tran.Commit();
                        ir.Data = dt;

                        return ir;
                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("获取要货单详情", ex);
                ir.State = false;
                ir.Msg = ex.Message;
                return ir;
            }
        }

        /// <summary>
        /// 生成分货单
        /// </summary>
        /// <param name="data"></param>
        /// <param name="branch_no"></param>
        /// <returns></returns>
        public IResult SaveFhSheet(List<t_bak_fenhuo> data, string branch_no)
        {
            // Null data throws inside the transaction and ends as a failed result; an empty list
            // still draws a sheet number but inserts nothing.
            ir = new IResult();
            try
            {
                using (DbContextTransaction tran = Repository.Database.BeginTransaction())
                {
                    try
                    {
                        // branch_no only feeds the numbering here; each row's own branch_no is
                        // saved as passed in.
                        var flow_no = _sheetNoSrv.GetSheetNo("FH", branch_no);
                        //插入分货单数据
                        data.ForEach(J =>
                        {
                            J.flow_no = flow_no;
                            J.created = DateTime.Now;

                            Repository.Add(J);
                            // Saving row by row inside one transaction means a failure on any row
                            // rolls back the rows already saved in this call.
                            Repository.Save();
                        });
                        tran.Commit();
                        // On success Data stays null; callers only get State and Msg.
                        return ir;
                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("获取要货单详情", ex);
                ir.State = false;
                ir.Msg = ex.Message;
                return ir;
            }
        }

        /// <summary>
        /// 获取门店中央分货单
        /// </summary>
        /// <returns></returns>
        public IResult GetFhInfo(string branch_no)
        {
            ir = new IResult();
            try
            {
                // Only the distinct sheet numbers are returned, of the given branch when one is
                // given.
                var data = Repository.t_bak_fenhuo.Where(f => string.IsNullOrEmpty(branch_no) || f.branch_no == branch_no).Select(f => new { flow_no = f.flow_no });
                // Distinct is applied to the query before ToList, so the duplicates are removed by
                // the database.
                data = data.Distinct();

                // Data is a list of objects, each with a single flow_no property.
                ir.Data = data.ToList();
                return ir;
            }
            catch (Exception ex)
            {
                Logger.Error("获取分货单", ex);
                ir.State = false;
                ir.Msg = ex.Message;
                return ir;
            }
        }
    }
}
