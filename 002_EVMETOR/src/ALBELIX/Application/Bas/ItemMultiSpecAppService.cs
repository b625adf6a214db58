/*
 * Adds, updates, deletes and looks up rows of t_bak_multiSpec, which link a main item_no to
 * spec_item_no entries. SaveSpec applies a mixed batch in one repository transaction.
 * GetSpecMaster lists the distinct main items and GetSpecDetail lists the spec rows of one main
 * item; both join t_bd_item_info for names and read through their own SqlConnection. Delete
 * removes one row by Id. Each public method first replaces the shared ir field, and all but Delete
 * turn exceptions into a failed IResult carrying the message and a log entry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVMETOR.ESHOP5.Application.Core;
using EVMETOR.ESHOP5.AutoMapper;
using EVMETOR.ESHOP5.Common;
using EVMETOR.ESHOP5.Entity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace EVMETOR.ALBELIX.Application.Bas
{
    public class ItemMultiSpecAppService: BaseAppService
    {
      /// <summary>
      /// Every method starts from a new result object, so nothing set by an earlier call on this
      /// instance carries over.
      /// </summary>
      private  IResult ir=new IResult();
        /// <summary>
        /// Takes a JSON array under "add_data", each row carrying a bakSaveMode, and applies every
        /// row inside one transaction. A missing "add_data" key throws KeyNotFoundException, which
        /// the catch below returns as a failed result.
        /// </summary>
        public IResult SaveSpec(Dictionary<string,JToken> conditions,string currentOperId)
        {
            ir = new IResult();
            try
            {
                var add_datas = conditions["add_data"].ToObject<List<t_bak_multiSpecMaster>>();
                string cmdsql="";
                using (var scope =Repository.Database.BeginTransaction())
                {
                    foreach (var item in add_datas)
                    {
                        var data = AutoMapperHelper.MapTo<t_bak_multiSpec>(item);
                        // Rows that arrive without an operator are stamped with the caller's id,
                        // so an explicit oper in the payload is kept.
                        if (string.IsNullOrEmpty(data.oper))
                        {
                            data.oper=currentOperId;
                        }
                        // Modes are compared case-sensitively. A row whose mode is none of "add",
                        // "update" or "delete" is skipped without error but still counted in
                        // addNum.
                        if (item.bakSaveMode=="add")
                        {
                            Repository.Add(data);
                        }
                        else if (item.bakSaveMode=="update")
                        {
                            // Updates run as SQL at once on the open transaction rather than
                            // through the repository. Null strings are written as empty strings,
                            // and the updated column is not set here.
                            cmdsql = @"UPDATE [dbo].[t_bak_multiSpec]
                                                       SET [item_no] = @item_no
                                                          ,[spec_item_no] = @spec_item_no
                                                          ,[spec_item_easyname] = @spec_item_easyname
                                                          ,[status] = @status
                                                          ,[oper] = @oper
                                                     WHERE Id=@Id";
                            Repository.Database.ExecuteSqlCommand(cmdsql,
                                new SqlParameter("@item_no", data.item_no ?? ""),
                                new SqlParameter("@spec_item_no", data.spec_item_no ?? ""),
                                new SqlParameter("@spec_item_easyname", data.spec_item_easyname ?? ""),
                                new SqlParameter("@status", data.status ?? ""),
                                new SqlParameter("@oper", data.oper ?? ""),
                                new SqlParameter("@Id", data.Id));
                        }
                        else if (item.bakSaveMode=="delete")
                        {
                            Repository.Remove(data);
                        }
                    }

                    // Save must come before Commit so the staged adds and removals are written
                    // inside the transaction. If anything throws before Commit, the scope is left
                    // uncommitted and the catch reports the failure.
                    Repository.Save();
                    scope.Commit();
                }
                // addNum is the size of the whole batch, not only the "add" rows. For 3 add, 2
                // update and 1 delete rows this gives addNum 6, updateNum 2, deleteNum 1 and
                // errorNum 0: a failing row rolls back the whole batch and ends in the catch.
                ir.Data = new
                {
                    addNum = add_datas.Count(),
                    updateNum = add_datas.Where(s=>s.bakSaveMode.Equals("update")).Count(),
                    deleteNum = add_datas.Where(s => s.bakSaveMode.Equals("delete")).Count(),
                    errorNum = 0,
                };
                ir.State = true;
                return ir;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                ir.State = false;
                ir.Msg = e.Message;
                return ir;
            }
        }

        /// <summary>
        /// Returns a DataTable of distinct item_no and item_name pairs. For example, with
        /// "searchStr" "A1", a master XA12 or one whose name contains A1 is listed. Because of the
        /// LEFT JOIN, masters missing from t_bd_item_info still appear with a null name.
        /// </summary>
        public IResult GetSpecMaster(Dictionary<string, JToken> conditions)
        {
            ir = new IResult();
            try
            {
                var keywords = conditions["searchStr"] == null ? "" : conditions["searchStr"].ToObject<string>();
                var cmdsql = @"SELECT 
	                                        DISTINCT(Extent1.item_no) AS item_no,b.item_name
	                                        from t_bak_multiSpec AS Extent1
	                                        LEFT JOIN dbo.t_bd_item_info AS b ON b.item_no =Extent1.item_no ";
                // The @keywords parameter is always added below, but the filter text only when a
                // keyword is given, so an empty search lists every master.
                if (!string.IsNullOrEmpty(keywords))
                {
                    cmdsql += " where Extent1.item_no like '%' + @keywords + '%' OR b.item_name LIKE '%' + @keywords + '%'";
                }
                // A separate connection built from the repository's connection string is used, so
                // this read joins no repository transaction. The using below closes it on every
                // path.
                SqlConnection conn = new SqlConnection(Repository.Database.Connection.ConnectionString);
                //conn是数据库的链接对象
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (conn)
                using (SqlTransaction tran = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
                {
                    try
                    {
                        SqlCommand cmd = new SqlCommand(cmdsql, conn, tran);
                        cmd.Parameters.AddWithValue("@keywords", keywords ?? "");
                        cmd.CommandTimeout = 360;//数据库超时时限，以秒位单位
                        DataTable dt = new DataTable();
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(dt);
                        // Commit only ends the read-uncommitted transaction, since nothing is
                        // written. The result may include rows that other sessions have not yet
                        // committed.
                        tran.Commit();
                        ir.Data = dt;
                        return ir;
                    }
                    catch (Exception e)
                    {
                        // The rollback and rethrow hand the error to the outer catch, which logs
                        // it and returns a failed result.
                        tran.Rollback();
                        throw e;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                ir.State = false;
                ir.Msg = ex.Message;
                return ir;
            }
        }

        /// <summary>
        /// Lists the spec rows of one main item. The join is on spec_item_no, so item_name and
        /// sale_price describe the spec item, not the main one. A missing-valued or null "item_no"
        /// becomes "", which matches only rows stored with an empty item_no.
        /// </summary>
        public IResult GetSpecDetail(Dictionary<string, JToken> conditions)
        {
            ir = new IResult();
            try
            {
                var keywords = conditions["searchStr"] == null ? "" : conditions["searchStr"].ToObject<string>();
                var item_no = conditions["item_no"] == null ? "" : conditions["item_no"].ToObject<string>();

                var cmdsql = @"SELECT 
                                            [Extent1].[Id] AS [Id], 
                                            [Extent1].[item_no] AS [item_no],
                                            [Extent2].[item_name] AS [item_name],
	                                        [Extent2].price AS sale_price,
                                            [Extent1].[spec_item_no] AS [spec_item_no], 
                                            [Extent1].[spec_item_easyname] AS [spec_item_easyname], 
                                            [Extent1].[updated] AS [updated], 
                                            [Extent1].[status] AS [status], 
                                            [Extent1].[oper] AS [oper]
                                            FROM [dbo].[t_bak_multiSpec] AS [Extent1]
                                         LEFT JOIN dbo.t_bd_item_info AS [Extent2] ON [Extent2].item_no = [Extent1].[spec_item_no] 
                                         where Extent1.item_no=@item_no";
                if (!string.IsNullOrEmpty(keywords))
                {
                    // The OR terms are wrapped in parentheses so they stay under the item_no
                    // condition. Without them, a keyword match on any other main item would also
                    // be returned.
                    cmdsql += " and (Extent1.spec_item_no like '%' + @keywords + '%' OR [Extent2].item_name like '%' + @keywords + '%' OR [Extent1].spec_item_easyname like '%' + @keywords + '%')";
                }
                SqlConnection conn = new SqlConnection(Repository.Database.Connection.ConnectionString);
                //conn是数据库的链接对象
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (conn)
                using (SqlTransaction tran = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
                {
                    try
                    {
                        SqlCommand cmd = new SqlCommand(cmdsql, conn, tran);
                        cmd.Parameters.AddWithValue("@item_no", item_no ?? "");
                        cmd.Parameters.AddWithValue("@keywords", keywords ?? "");
                        cmd.CommandTimeout = 360;//数据库超时时限，以秒位单位
                        DataTable dt = new DataTable();
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(dt);
                        tran.Commit();
                        ir.Data = dt;
                        return ir;
                    }
                    catch (Exception e)
                    {
                        tran.Rollback();
                        throw e;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                ir.State = false;
                ir.Msg = ex.Message;
                return ir;
            }
        }

        /// <summary>
        /// Unlike the other methods, errors are not turned into a failed result. Both a missing
        /// "id" key and a failing command reach the caller as exceptions.
        /// </summary>
        public IResult Delete(Dictionary<string, JToken> conditions)
        {
            ir = new IResult();
            // A null id becomes 0, and the delete then targets Id 0.
            var id = conditions["id"] == null ? 0 : conditions["id"].ToObject<int>();
            // The id is an int, so for id 15 the command reads "delete t_bak_multiSpec where
            // Id=15".
            var cmdsql = string.Format(@"delete t_bak_multiSpec where Id={0} ", id);
            using (var scope = Repository.Database.BeginTransaction())
            {
                try
                {
                    Repository.Database.ExecuteSqlCommand(cmdsql);
                    scope.Commit();
                    // Success is reported even when no row had that Id, since the affected-row
                    // count is not checked.
                    ir.State = true;
                    return ir;
                }
                catch (Exception e)
                {
                    scope.Rollback();
                    throw e;
                }
            }
        }
    }
}
