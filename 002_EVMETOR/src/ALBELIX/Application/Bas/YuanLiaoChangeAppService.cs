/*
 * Handles ingredient-replacement sheets: each sheet is one master row plus a detail row that pairs
 * an old item number with a new one. Save creates an unapproved sheet, and DeleteSheet removes it
 * only while it is still unapproved. Confirm approves the sheet and swaps the new item into the
 * matching bill-of-material rows, then refreshes their cost prices. UpdateItemPrice, allowed only
 * after approval, rolls the refreshed costs up into each affected combined item's price. The two
 * listing methods page through sheet headers and join a sheet's detail to item names for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMETOR.ESHOP5.Entity;
using EVMETOR.ESHOP5.Domain;
using EVMETOR.ESHOP5.Domain.Common;
using EVMETOR.ESHOP5.Domain.Common.Implement;
using EVMETOR.ESHOP5.Common;
using EVMETOR.ESHOP5.Application.Core;
using System.Linq.Expressions;
using System.Data;
using System.Data.SqlClient;

namespace EVMETOR.ALBELIX.Application.Bas
{
	/// <summary>
	/// Every method reads and writes through the inherited Repository; Save, Confirm,
	/// UpdateItemPrice and DeleteSheet group their writes in one database transaction.
	/// </summary>
	public class YuanLiaoChangeAppService:BaseAppService
	{
		/// <summary>
		/// Every method starts from a new result object, so State, Msg and Data set by one call
		/// are not seen by later calls on this instance.
		/// </summary>
		IResult ir = new IResult();
		public IResult GetBomReplaceMasterInfo(string sheet_no,string beginDate,string endDate,string beginDate_sh, string endDate_sh, int pagesize, int pageindex)
		{
			ir = new IResult();
			try
			{
				// Every non-empty argument adds one condition to this list, so an empty argument
				// leaves that side of the range open.
				var exList = new List<Expression<Func<t_bd_item_replace_master, bool>>>();
				var count = 0;
				if(!string.IsNullOrEmpty(sheet_no))
				{
					exList.Add(a => a.sheet_no.Contains(sheet_no));
				}
				if(!string.IsNullOrEmpty(beginDate))
				{
					// A date string that cannot be parsed throws here, and the catch below turns
					// it into State false with the parse message.
					var begindate = Convert.ToDateTime(beginDate);
					exList.Add(a => a.oper_date >= begindate);
				}
				if(!string.IsNullOrEmpty(endDate))
				{
					var enddate = Convert.ToDateTime(endDate);
					exList.Add(a => a.oper_date <= enddate);
				}
				if(!string.IsNullOrEmpty(beginDate_sh))
				{
					var begindate = Convert.ToDateTime(beginDate_sh);
					exList.Add(a => a.work_date >= begindate);
				}
				if(!string.IsNullOrEmpty(endDate_sh))
				{
					
					var enddate = Convert.ToDateTime(endDate_sh);
					exList.Add(a => a.work_date <= enddate);
				}
				// The total row count comes back through the out parameter, so the caller can page
				// even though only one page is listed.
				var info = Repository.Query<t_bd_item_replace_master, string>(exList, m => m.sheet_no, false, pageindex, pagesize, out count);
                info = info.OrderByDescending(m => m.sheet_no);
				var list = info.ToList();
				// The caller receives an anonymous object holding AllCount and list.
				ir.Data = new { AllCount = count, list = list };
				return ir;
			}
			catch(Exception ex)
			{
				Logger.Error("获取配方信息", ex);
				ir.State = false;
				ir.Msg = ex.Message;
				return ir;
			}
		}


		public IResult Save(string item_no,string item_no_new, string oper_id, string memo, string branchNo)
		{
			ir = new IResult();
			using(var ts=Repository.Database.BeginTransaction())
			{
				try
				{
					var master = new t_bd_item_replace_master();
					master.oper_id = oper_id;
					// The sheet number comes from SheetNoService with the prefix "RL" for the
					// given branch, and the detail row below reuses it as its link.
					master.sheet_no = (new SheetNoService()).GetSheetNo("RL", branchNo);
					// "0" marks the sheet unapproved, which DeleteSheet's SQL requires before it
					// deletes the master row.
					master.approve_flag = "0";
					master.oper_date = DateTime.Now;
					master.memo = memo;
					Repository.Add(master);

			
					var detail=new t_bd_item_replace_detail();
					detail.sheet_no = master.sheet_no;
					detail.old_item_no = item_no;
					detail.item_no = item_no_new;
					Repository.Add(detail);

					// Master and detail are written in one Save inside the transaction, so a
					// failure leaves neither row behind.
					Repository.Save();
					ts.Commit();

					// The master is read back after commit so the caller gets the stored row.
					ir.Data = Repository.t_bd_item_replace_master.Where(f => f.sheet_no == master.sheet_no).FirstOrDefault();
					return ir;
				}
				catch(Exception ex)
				{
						ts.Rollback();
						// Failures are rethrown rather than reported in the result, unlike the
						// listing methods.
						throw ex;
				}
			}
		}
		public IResult Confirm(string sheet_no,string oper_id)
		{
			ir = new IResult();
			var detail = Repository.t_bd_item_replace_detail.Where(f => f.sheet_no == sheet_no).FirstOrDefault();
			var sql = string.Empty;
			// A missing detail row and a missing new item both end in the same failure message.
			var newItem = detail == null ? null : Repository.t_bd_item_info.Where(f => f.item_no == detail.item_no).FirstOrDefault();
			if(newItem == null)
			{
				ir.Msg = string.Format("{0}单据没有明细或商品不存在,审核失败", sheet_no);
				ir.State = false;
				return ir;
			}
			// Only an item whose combine_sta is "9" may replace an ingredient.
			if(!newItem.combine_sta.Equals("9"))
            {
				ir.Msg = string.Format("{0}商品类型不是原料,审核失败",newItem.item_no);
				ir.State = false;
				return ir;
			}
			// All BOM rows are loaded, and one or more statements are queued for each row.
			var boms = Repository.t_bd_item_bom_detail.ToList();
			var sqlList = new List<KeyValuePair<string, object[]>>();
			boms.ForEach(j =>
			{
				// The item_no swap is queued before the cost update on the next branch, and the
				// queued order is the order of execution. That update filters on the new item
				// number, so it matches only after the swap has run.
				if(j.item_no.Equals(detail.old_item_no))
				{
					 sql = "update t_bd_item_bom_detail set item_no={0} where item_no={1}";
					sqlList.Add(new KeyValuePair<string, object[]>(sql, new object[] { detail.item_no, detail.old_item_no }));
				}
				if(j.item_no.Equals(detail.old_item_no))
				{
					// A row that used the old item gets the new item's current price as its cost.
					var price = Repository.t_bd_item_info.Where(f => f.item_no == detail.item_no).Select(f => new { price = f.price }).FirstOrDefault();
					sql = @"UPDATE t_bd_item_bom_detail SET cost_price = {0} 
                                    WHERE comb_item_no = {1} AND bom_no = {2} AND item_no = {3} ";
					sqlList.Add(new KeyValuePair<string, object[]>(sql, new object[] { price.price, j.comb_item_no, j.bom_no, detail.item_no }));
				}
				else
				{
						// Any other row has its cost reset to its own item's current price.
						var prices = Repository.t_bd_item_info.Where(f => f.item_no == j.item_no).Select(f => new { price = f.price }).FirstOrDefault();
						sql = @"UPDATE t_bd_item_bom_detail SET cost_price = {0} 
                                    WHERE comb_item_no = {1} AND bom_no = {2} AND item_no = {3} ";
						sqlList.Add(new KeyValuePair<string, object[]>(sql, new object[] { prices.price, j.comb_item_no, j.bom_no, j.item_no }));

				}
				
			});
			using(var ts = Repository.Database.BeginTransaction())
			{
				try
				{
					// The guard on approve_flag stamps approver and time only on a sheet that is
					// not yet approved.
					sql = @"update t_bd_item_replace_master set approve_flag='1', 
                                    confirm_man={0}, 
                                    work_date={1} 
                                    where sheet_no = {2} and (approve_flag <> '1' or approve_flag is null)";
					// Null arguments become empty strings because ExecuteSqlCommand turns the {n}
					// placeholders into SQL parameters.
					Repository.Database.ExecuteSqlCommand(sql, oper_id ?? string.Empty, DateTime.Now, sheet_no ?? string.Empty);
					sqlList.ForEach(s =>
					{
						Repository.Database.ExecuteSqlCommand(s.Key, s.Value);

					});
					ts.Commit();
				}
				catch(Exception ex)
				{
					ts.Rollback();
					throw ex;
				}
			}
			return ir;
		}

		/// <summary>
		/// 获取原料变化相关商品
		/// </summary>
		/// <param name="sheet_no"></param>
		/// <returns></returns>
		public IResult GetBomReplaceDetailInfo(string sheet_no)
		{
			ir = new IResult();
			try
			{
				// Item info is joined twice, as o for the old item and n for the new one. Because
				// these are inner joins, a detail row loses its line when either item is missing.
				string strSql = @"SELECT
                                    t_bd_item_replace_detail.sheet_no,   
                                    t_bd_item_replace_detail.old_item_no,
                                    o.item_name as o_item_name,
                                    o.unit_no as o_unit_no,
                                    o.item_size as o_item_size,
                                    n.item_name as item_name,
                                    n.unit_no as unit_no,
                                    n.item_size as item_size,
                                    t_bd_item_replace_detail.item_no
                                    FROM t_bd_item_replace_detail ,t_bd_item_info o ,t_bd_item_info n
                                    WHERE 
                                    o.item_no = t_bd_item_replace_detail.old_item_no and 
                                    n.item_no = t_bd_item_replace_detail.item_no and 
                                    t_bd_item_replace_detail.sheet_no = @sheet_no";

				// The query opens its own SqlConnection from the repository's connection string
				// rather than using the repository's context.
				SqlConnection connection = new SqlConnection(Repository.Database.Connection.ConnectionString);
				if(connection.State != ConnectionState.Open)
				{
					connection.Open();
				}
				using(connection)
				using(SqlTransaction st = connection.BeginTransaction(IsolationLevel.ReadUncommitted))
				{
					try
					{
						SqlCommand sqlcommand = new SqlCommand(strSql, connection, st);
						sqlcommand.Parameters.AddWithValue("@sheet_no", sheet_no ?? string.Empty);
						// The timeout is raised to 360 seconds.
						sqlcommand.CommandTimeout = 360; // 默认30秒
						DataTable dt = new DataTable();
						SqlDataAdapter da = new SqlDataAdapter(sqlcommand);
						da.Fill(dt);
						st.Commit();
						ir.Data = dt;
						return ir;
					}
					catch(Exception ex)
					{
						st.Rollback();
						throw ex;
					}
				}
			}
			catch(Exception ex)
			{
				Logger.Error("获取配方信息", ex);
				ir.State = false;
				ir.Msg = ex.Message;
				return ir;
			}
		}

        /// <summary>
        /// 更新商品单价
        /// </summary>
        /// <param name="sheet_no"></param>
        /// <returns></returns>
        public IResult UpdateItemPrice(string sheet_no)
		{
			ir = new IResult();

			//判断是否审核了
			var replace_master = Repository.t_bd_item_replace_master.Where(f => f.sheet_no == sheet_no).FirstOrDefault();
			// An unapproved sheet returns State true with Data "1000" and a message instead of a
			// failure.
			if(!replace_master.approve_flag.Equals("1"))
			{
				ir.Data = "1000";
				ir.Msg = string.Format("{0}单据还未审核,请先审核后再进行操作", sheet_no);
				ir.State = true;
				return ir;
			}
			var replace_detail = Repository.t_bd_item_replace_detail.Where(f => f.sheet_no ==sheet_no).FirstOrDefault();
			// Only BOM rows that already hold the new item are used; Confirm has moved them from
			// the old item number.
			var boms = Repository.t_bd_item_bom_detail.Where(f=> f.item_no==replace_detail.item_no).ToList();
			var sqlList = new List<KeyValuePair<string, object[]>>();
			var sql = string.Empty;
            boms.ForEach(I =>
            {
                // The cost is rebuilt from every detail row of the same combined item, using the
                // cost_price values Confirm wrote.
                var details = Repository.t_bd_item_bom_detail.Where(f => f.comb_item_no == I.comb_item_no).ToList();
                var master = Repository.t_bd_item_bom_master.Where(f => f.comb_item_no == I.comb_item_no).FirstOrDefault();
                decimal Price = 0;
                details.ForEach(J =>
                {
                    Price += J.item_qty*J.cost_price;
                });
                // The summed cost is divided by the batch output and rounded to 4 places. For
                // example, rows of qty 2 at cost 1.5 and qty 1 at cost 3 sum to 6, and a batch
                // output of 4 gives 1.5.
                Price = Math.Round(Price/master.Batch_output,4);
                // The same price is written to three tables in turn: the BOM master cost, the
                // item's price and the branch price of the combined item.
                sql = "update t_bd_item_bom_master set cost_price={0} where comb_item_no={1}";
                sqlList.Add(new KeyValuePair<string, object[]>(sql, new object[] { Price, I.comb_item_no }));
                sql = "update t_bd_item_info set price={0} where item_no={1}";
                sqlList.Add(new KeyValuePair<string, object[]>(sql, new object[] { Price, I.comb_item_no }));
				sql = "update t_pc_branch_price set price={0} where item_no={1}";
				sqlList.Add(new KeyValuePair<string, object[]>(sql, new object[] { Price, I.comb_item_no }));
            });
			using(var ts = Repository.Database.BeginTransaction())
			{
				try
				{
					// All queued updates run inside one transaction, so either every price changes
					// or none does.
					sqlList.ForEach(s =>
					{
						Repository.Database.ExecuteSqlCommand(s.Key, s.Value);

					});
					ts.Commit();
				}
				catch(Exception ex)
				{
					ts.Rollback();
					throw ex;
				}
			}
			return ir;
		}

        /// <summary>
        /// 删除原料变化零售商品单据
        /// </summary>
        /// <param name="sheet_no"></param>
        /// <returns></returns>
        public IResult DeleteSheet(string sheet_no)
		{
			ir = new IResult();
			using(var ts=Repository.Database.BeginTransaction())
			{
				try
				{
					var mas = Repository.t_bd_item_replace_master.Where(f => f.sheet_no == sheet_no).FirstOrDefault();
					// A sheet that does not exist passes this check, and the deletes then match
					// nothing.
					if(mas!=null&&mas.approve_flag.Equals("1"))
					{
						ir.Data = "1000";
						ir.Msg = string.Format("{0}单据已审核,不能进行删除操作", sheet_no);
						ir.State = true;
						return ir;
					}

					var sqlList = new List<string>();
					var sql = string.Empty;
					
					// The master delete also requires approve_flag '0', while the detail delete is
					// filtered only by sheet number.
					sql = "DELETE t_bd_item_replace_master WHERE approve_flag='0' and sheet_no={0}";
					sqlList.Add(sql);
					sql = "DELETE t_bd_item_replace_detail WHERE sheet_no={0}";
					sqlList.Add(sql);
					sqlList.ForEach(s =>
					{
						// Each statement binds the sheet number as its single {0} parameter.
						Repository.Database.ExecuteSqlCommand(s, sheet_no ?? string.Empty);

					});
					ts.Commit();
				}
				catch(Exception ex)
				{
					ts.Rollback();
					throw ex;
				}
			}
			return ir;
		}
	}
}
