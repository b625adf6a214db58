/*
 * Serves a cake pre-order workflow. Two query methods share CreateQueryDTOWhereExpression to
 * filter custom-make flow rows by the caller's conditions: one joins the flows to order sale
 * lines, the other attaches each flow's operation logs, and both page the result.
 * UpdateCakeFlowsState moves one flow to a new make or delivery state and saves that change
 * together with a log row in a transaction. After that commit, some states create follow-on
 * documents through the MC and DO domain objects: a decoration sheet, or an inter-branch transfer
 * out or in. The new sheet number is written back onto the sale line and into the same log row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMETOR.ESHOP5.Application.Core;
using EVMETOR.ESHOP5.Common;
using EVMETOR.ESHOP5.Entity;
using EVMETOR.ESHOP5.Infrastructure;
using Newtonsoft.Json.Linq;
using EVMETOR.ESHOP5.Domain.Mft.Implement;
using System.Linq.Expressions;
using EVMETOR.ESHOP5.AutoMapper;
using EVMETOR.ESHOP5.Domain;
using System.Web;

namespace EVMETOR.ALBELIX.Application.Bas 
{
    /// <summary>
    /// Each public method reports through the ir field rather than throwing: any exception is
    /// logged and turned into State false with the exception message in Msg.
    /// </summary>
    public class CakeOrderAppService : BaseAppService
    {
        /// <summary>
        /// The one result object that every public method fills and returns. The success paths set
        /// Data, and in the update also Msg, without assigning State.
        /// </summary>
        IResult ir = new IResult();

        /// <summary>
        /// Used only by ProduceBiaoHuaOrder to save the decoration sheet built from a flow.
        /// </summary>
        EVMETOR.ESHOP5.Domain.Mft.Implement.MCDomain mc_Domin = new EVMETOR.ESHOP5.Domain.Mft.Implement.MCDomain();

        /// <summary>
        /// Saves and approves the transfer-out sheet in ProduceDOOrder, and creates the matching
        /// transfer-in sheet when a delivery completes.
        /// </summary>
        EVMETOR.ESHOP5.Domain.Mft.Implement.DODomain do_Domin = new EVMETOR.ESHOP5.Domain.Mft.Implement.DODomain();


        /// <summary>
        /// 获取蛋糕预订单：符合流程条件的预订销售明细及其制作、配送状态（分页）
        /// </summary>
        public IResult GetCakeOrder(Dictionary<string, JToken> conditions, string currentOperId, string currentBranchNo, string currentBranchTradeType, int? pageIndex, int? pageSize)
        {
            try
            {
                // Starts from the whole flow table; each expression from the filter builder
                // narrows it further, so the conditions combine with AND.
                IQueryable<t_CustomMake_flow> flows = Repository.t_CustomMake_flow;
                foreach (var ex in CreateQueryDTOWhereExpression(conditions, currentBranchNo, currentBranchTradeType, currentOperId))
                {
                    flows = flows.Where(ex);
                }
                // The join matches on a composite key, sale line flow_no/flow_id against flow
                // sheet_no/flow_id, so only sale lines that have a workflow row are returned.
                // Results run newest sheet number first, then by line id within a sheet.
                var query = from o in Repository.t_rm_order_saleflow
                            join f in flows on new { no = o.flow_no, id = o.flow_id } equals new { no = f.sheet_no, id = f.flow_id }
                            orderby o.flow_no descending, o.flow_id
                            select new
                            {
                                sheet_no = o.flow_no,
                                flow_id = o.flow_id,
                                item_no = o.item_no,
                                sale_qnty = o.sale_qnty,
                                sale_price = o.sale_price,
                                sale_money = o.sale_money,
                                maf_price_memo = o.maf_price_memo,
                                g_branch_no = o.g_branch_no,
                                d_branch_no = o.d_branch_no,
                                relation_mcid = o.relation_mcid,
                                relation_doid = o.relation_doid,
                                relation_diid = o.relation_diid,
                                deal_branch_no = f.deal_branch_no,
                                deal_type = f.deal_type,
                                make_state = f.make_state,
                                delevery_state = f.delevery_state
                            };
                // Counted before paging, so totalRecords is the size of the whole filtered set,
                // not of the page.
                int totalRecords = query.Count();
                // Pages are 1-based: pageIndex 3 with pageSize 20 skips 40 rows and takes 20. If
                // either value is missing, the unpaged query is returned.
                var page = pageIndex.HasValue && pageSize.HasValue ? query.Skip(pageSize.Value * (pageIndex.Value - 1)).Take(pageSize.Value) : query;
                ir.Data = new
                {
                    totalRecords = totalRecords,
                    data = page.ToList()
                };
            }
            catch (Exception e)
            {
                Logger.Error("获取蛋糕预订单" + e.Message, e);
                ir.State = false;
                ir.Msg = e.Message;
            }
            return ir;
        }

        /// <summary>
        /// 获取蛋糕制作流程：符合条件的流程及其操作日志（分页）
        /// </summary>
        public IResult GetCakeFlows(Dictionary<string, JToken> conditions, string currentOperId, string currentBranchNo, string currentBranchTradeType, int? pageIndex, int? pageSize)
        {
            try
            {
                int totalRecords = 0;
                var t_cmfQuery = CreateQueryDTOWhereExpression(conditions, currentBranchNo, currentBranchTradeType, currentOperId);
                // Reuses the same filter list. Ordering is by sheet_no, paging goes through the
                // repository, and its out count is returned as totalRecords.
                var t_cmfs = Repository.Query<t_CustomMake_flow, string>(t_cmfQuery, s => s.sheet_no, false, pageIndex, pageSize, out totalRecords).ToList();
                // One sheet can carry several flow ids, so sheet numbers are de-duplicated before
                // they are used as the IN-list for the log query.
                var sheetNos = t_cmfs.Select(s => s.sheet_no).Distinct().ToList();
                // All logs for the page are loaded in one query, oldest first. They are then split
                // in memory by sheet_no and flow_id, so each flow gets only its own logs in time
                // order.
                var logs = Repository.t_CustomMake_flow_log.Where(l => sheetNos.Contains(l.sheet_no)).OrderBy(l => l.updated).ToList();
                ir.Data = new
                {
                    totalRecords = totalRecords,
                    data = t_cmfs.Select(s => new
                    {
                        flow = s,
                        logs = logs.Where(l => l.sheet_no == s.sheet_no && l.flow_id == s.flow_id).ToList()
                    }).ToList()
                };
            }
            catch (Exception e)
            {
                Logger.Error("获取蛋糕制作流程" + e.Message, e);
                ir.State = false;
                ir.Msg = e.Message;
            }
            return ir;
        }

        public IResult UpdateCakeFlowsState(Dictionary<string, JToken> conditions, string currentBranchNo, string CurrentOperId, string operName, string branchName, string CurrentStockNo, string CurrentStockName)
        {
          

            try
             {
                int recordCount = 0;

                // All three keys are required. A missing key or a non-numeric state throws and is
                // reported through the catch block.
                string sheet_no = conditions["sheet_no"].ToObject<string>();

                int flow_id = conditions["flow_id"].ToObject<int>();

                // State codes handled below: 1 starts making, 2 finishes making, 4 confirms
                // dispatch, 5 completes delivery.
                int xstate = int.Parse(conditions["state"].ToObject<string>());


                var t_cmfQuery = new List<Expression<Func<EVMETOR.ESHOP5.Entity.t_CustomMake_flow, bool>>>();
                t_cmfQuery.Add(s => s.sheet_no == sheet_no && s.flow_id == flow_id);
                // The flow row is identified by sheet number plus flow id. A null result leads to
                // the "not found" message in the else branch.
                var t_cmf = Repository.Query<EVMETOR.ESHOP5.Entity.t_CustomMake_flow, string>(t_cmfQuery, null, true, null, null, out recordCount).FirstOrDefault();


                var orderSaleflowQuery = new List<Expression<Func<t_rm_order_saleflow, bool>>>();
                //获取销售单明细
                orderSaleflowQuery.Add(s => s.flow_no == sheet_no && s.flow_id == flow_id);
                // The sale line with the same sheet and line id supplies the branch numbers, the
                // sale amounts and the relation_* links updated later.
                var orderSaleflow = Repository.Query<t_rm_order_saleflow, string>(orderSaleflowQuery, null, true, null, null, out recordCount).FirstOrDefault();

                // Production states (below 3) need the flow's deal_branch_no to start with the
                // caller's branch number. For example, caller "01" may act on deal branch "0102".
                // Delivery states 4 and 5 skip this check.
                if (t_cmf != null && xstate < 3 && !t_cmf.deal_branch_no.StartsWith(currentBranchNo))
                {
                    //门店审阅
                    ir.State = false;
                    ir.Msg = "当前门店无操作权限，只能审阅流程";
                    return ir;
                }

                //更新4个状态，并记入日志

                if (t_cmf != null)
                {
                    // Display number for log text: flow 1 of S001 shows as "S001", and flow 2
                    // shows as "S001-2".
                    string sheetNo = flow_id > 1 ? sheet_no + "-" + flow_id : sheet_no;
                    //记录审核日志
                    var t_cmf_log = new EVMETOR.ESHOP5.Entity.t_CustomMake_flow_log()
                    {
                        updated = DateTime.Now,
                        operid = CurrentOperId,
                        flow_id = flow_id,
                        sheet_no = sheet_no
                    };


                    if (xstate == 1)
                    {
                        //1 开始制作
                        t_cmf.start_date = DateTime.Now;
                        t_cmf.start_oper_id = CurrentOperId;
                        t_cmf_log.title = "待制作-提交";
                        t_cmf_log.log_content = string.Format("提交单据{0}到制作中状态", sheetNo);
                    }
                    if (xstate == 2)
                    {
                        //2 制作完成
                        t_cmf.finish_date = DateTime.Now;
                        t_cmf.finish_oper_id = CurrentOperId;
                        // Delivery is needed when the sale branch differs from the delivery branch
                        // (store transfer) or deal_type is "1" (customer address). That sets
                        // delevery_state to "0", awaiting delivery. Otherwise delivery state is
                        // left untouched.
                        if (orderSaleflow.g_branch_no != orderSaleflow.d_branch_no || t_cmf.deal_type == "1")
                        {
                            t_cmf.delevery_state = "0";

                            if (t_cmf.deal_type == "1")
                            {
                                t_cmf_log.title = "制作中-提交";
                                t_cmf_log.log_content = string.Format("提交单据{0}到制作完成状态，用户地址待配送", sheetNo);
                            }
                            else
                            {
                                t_cmf_log.title = "制作中-提交";
                                t_cmf_log.log_content = string.Format("提交单据{0}到制作完成状态，店间调拨待配送", sheetNo);
                            }
                        }
                        else
                        {
                            t_cmf_log.title = "制作中-提交";
                            t_cmf_log.log_content = string.Format("提交单据{0}到制作完成状态，不需配送", sheetNo);
                        }
                    }
                    // Any state below 3 is stored directly as make_state. Production steps
                    // therefore write "1" or "2".
                    if (xstate < 3)
                    {
                        t_cmf.make_state = xstate.ToString();
                    }
                    if (xstate == 4)
                    {
                        //4 确认送出
                        t_cmf.delevery_date = DateTime.Now;
                        t_cmf.delevery_oper_id = CurrentOperId;
                        t_cmf_log.title = "待配送-提交";
                        t_cmf_log.log_content = string.Format("提交单据{0}到配送中状态", sheetNo);
                    }
                    if (xstate == 5)
                    {
                        //5 配送完成
                        t_cmf.arrive_date = DateTime.Now;
                        t_cmf.arrive_oper_id = CurrentOperId;
                        t_cmf_log.title = "配送中-提交";
                        t_cmf_log.log_content = string.Format("提交单据{0}到配送完成状态", sheetNo);
                    }


                    // Delivery state is the code minus 3: state 4 gives "1" (dispatched) and state
                    // 5 gives "2" (delivered). This matches the 4–6 range of orderStateIndex in
                    // the filter builder.
                    if (xstate > 3)
                    {
                        t_cmf.delevery_state = (xstate - 3).ToString();
                    }


                    // The state change and its log are committed together here, before any
                    // follow-on document is attempted. A failure in document generation therefore
                    // does not roll back the state change.
                    using (var trans = Repository.Database.BeginTransaction())
                    {
                        Repository.Update(t_cmf);
                        Repository.Add(t_cmf_log);
                        //存储操作日志 
                        Repository.Save();
                        trans.Commit();
                    }



                    // Starting production tries to generate a decoration sheet. On failure, rinfo
                    // carries the reason into the log text. On success, the sheet number is linked
                    // on the sale line as relation_mcid.
                    if (xstate == 1)
                    {
                        //1 开始制作  生成裱花单
                        string rinfo = "ok";

                        var mcm = ProduceBiaoHuaOrder(CurrentOperId, t_cmf.deal_branch_no, operName, branchName, t_cmf, ref rinfo, orderSaleflow);
                        if (mcm == null)
                        {
                            t_cmf_log.title = "待制作-提交";
                            t_cmf_log.log_content = string.Format("提交单据{0}到制作中状态，未自动生成裱花单:{1}", sheetNo, rinfo);
                        }
                        else
                        {
                            t_cmf_log.title = "待制作-提交";
                            t_cmf_log.log_content = string.Format("提交单据{0}到制作中状态，自动生成裱花单：{1}", sheetNo, mcm.sheet_no);
                            orderSaleflow.relation_mcid = mcm.sheet_no;

                            Repository.Update(orderSaleflow);

                        }
                        // The already-saved log entity is updated in place and saved again outside
                        // the transaction, so its final text reflects the document outcome.
                        Repository.Update(t_cmf_log);
                        Repository.Save();

                    }



                    if (xstate == 4)
                    {
                        // A transfer-out sheet is made only for cross-branch orders.
                        // Customer-address delivery from the same branch creates no document and
                        // keeps the log text set above.
                        if (orderSaleflow.g_branch_no != orderSaleflow.d_branch_no)
                        {
                            //4 确认送出  生成店间直调出库单
                            var don = ProduceDOOrder(CurrentOperId, orderSaleflow.d_branch_no.Trim(), operName, branchName, t_cmf, orderSaleflow);
                            if (don == null)
                            {
                                t_cmf_log.title = "待配送-提交";
                                t_cmf_log.log_content = string.Format("提交单据{0}到配送中状态，自动生成店间直调出库单失败", sheetNo);
                            }
                            else
                            {
                                t_cmf_log.title = "待配送-提交";
                                t_cmf_log.log_content = string.Format("提交单据{0}到配送中状态，自动生成店间直调出库单成功：{1}", sheetNo, don.sheet_no);
                                orderSaleflow.relation_doid = don.sheet_no;
                                Repository.Update(orderSaleflow);
                            }
                            Repository.Update(t_cmf_log);
                            Repository.Save();
                        }
                    }

                    if (xstate == 5)
                    {
                        // Delivery completion creates a transfer-in only when a transfer-out
                        // number was recorded at dispatch. It loads that outbound sheet's master
                        // and detail rows and hands them to DealQuickDI.
                        if (!string.IsNullOrEmpty(orderSaleflow.relation_doid))
                        {
                            //5 配送完成  生成店间直调入库单
                            string docid = "";

                            var im_masterQuery = new List<Expression<Func<t_im_sheet_master, bool>>>();
                            im_masterQuery.Add(s => s.sheet_no == orderSaleflow.relation_doid);
                            var im_master = Repository.Query<t_im_sheet_master, string>(im_masterQuery, null, true, null, null, out recordCount).FirstOrDefault();
                            var im_DetailsQuery = new List<Expression<Func<t_im_sheet_detail, bool>>>();
                            im_DetailsQuery.Add(s => s.sheet_no == orderSaleflow.relation_doid);
                            var im_Details = Repository.Query<t_im_sheet_detail, string>(im_DetailsQuery, null, true, null, null, out recordCount).ToList();

                            // The new inbound sheet number comes back through docid. An empty
                            // docid is treated as failure in the log text.
                            do_Domin.DealQuickDI(im_master, im_Details, CurrentOperId, ref docid);

                            if (string.IsNullOrEmpty(docid))
                            {
                                t_cmf_log.title = "配送完成-提交";
                                t_cmf_log.log_content = string.Format("提交单据{0}到制作完成状态，自动生成店间直调入库单失败", sheetNo);
                            }
                            else
                            {
                                t_cmf_log.title = "配送完成-提交";
                                t_cmf_log.log_content = string.Format("提交单据{0}到制作完成状态，自动生成店间直调入库单成功：{1}", sheetNo, docid);
                                orderSaleflow.relation_diid = docid;
                                Repository.Update(orderSaleflow);
                            }
                            Repository.Update(t_cmf_log);
                            Repository.Save();
                        }
                    }

                    // Reached even when a follow-on document failed; that outcome is recorded only
                    // in the flow log.
                    ir.Data = new { };
                    ir.Msg = "状态更新完成";

                }
                else
                {
                    ir.State = false;
                    ir.Msg = "未找到更新单据";
                }

            }
            catch (Exception e)
            {
                Logger.Error("更新预订状态" + e.Message, e);
                ir.State = false;
                ir.Msg = e.Message;
            }

            return ir;
        }

        /// <summary>
        /// 制作中生成裱花单
        /// </summary>
        private MCMasterDominDTO ProduceBiaoHuaOrder(string operId, string branchNo, string operName, string branchName, t_CustomMake_flow t_cmf, ref string rinfo, t_rm_order_saleflow orderSaleflow)
        {
            var pluinQuery = new List<System.Linq.Expressions.Expression<Func<EVMETOR.ESHOP5.Entity.t_bd_item_info, bool>>>();
            pluinQuery.Add(s => s.item_no == t_cmf.item_no);
            int pluinRecordCount = 0;
            // The item master row supplies the price and name for the decoration sheet. Its key is
            // the flow's item_no.
            var moren_pluin = Repository.Query<EVMETOR.ESHOP5.Entity.t_bd_item_info, string>(pluinQuery, null, true, null, null, out pluinRecordCount).FirstOrDefault();
            var branchQuery = new List<System.Linq.Expressions.Expression<Func<EVMETOR.ESHOP5.Entity.t_bd_branch_info, bool>>>();

            // The empty filter list loads every branch. The match is then made in memory: the
            // first branch with trade_type "5" whose branch_no is a prefix of the sale line's
            // d_branch_no. That branch becomes both branch_no and bom_branch_no.
            var branchEnd = Repository.Query<EVMETOR.ESHOP5.Entity.t_bd_branch_info, string>(branchQuery, null, true, null, null, out pluinRecordCount).Where(a => orderSaleflow.d_branch_no.StartsWith(a.branch_no) && a.trade_type == "5").FirstOrDefault().branch_no;

            var mcm = new MCMasterDominDTO();
            mcm.oper_date = DateTime.Now;
            mcm.oper_id = operId;
            mcm.oper_name = operName;
            mcm.branch_no = branchEnd;
            mcm.bom_branch_no = branchEnd;
            mcm.branch_name = branchName;
            mcm.order_man = operId;
            mcm.order_manName = operName;
            mcm.memo = "蛋糕预订开始制作自动生成裱花单,预订单号：" + t_cmf.sheet_no;

            // The price comes from the item master, not from the sale line, and the amount is
            // price × the flow's real_qty. For example, 88 × 2 gives a sheet_amt of 176.
            mcm.price = moren_pluin.price;//实售价
            mcm.Com_item_qty = t_cmf.real_qty;//销售量
            mcm.bom_item_no = t_cmf.item_no;//销售商品明细id
            mcm.bom_item_name = moren_pluin.item_name;
            mcm.sheet_amt = moren_pluin.price * t_cmf.real_qty; //总额同理
            mcm.price = moren_pluin.price;//*实售价

            // No detail rows are passed, so SaveSheet receives only the master with its BOM item
            // and quantity.
            List<MCDetailDominDTO> list = new List<MCDetailDominDTO>();


            // Returns whatever SaveSheet returns. The caller treats null as failure and reports
            // rinfo.
            return mc_Domin.SaveSheet(mcm, list, operId, branchNo.Trim(), operName, branchName, ref rinfo);
        }

        /// <summary>
        /// 生成店间直调出库单
        /// </summary>
        private DOMasterDominDTO ProduceDOOrder(string operId, string branchNo, string operName, string branchName, t_CustomMake_flow t_cmf, t_rm_order_saleflow orderSaleflow)
        {
            var pluinQuery = new List<System.Linq.Expressions.Expression<Func<EVMETOR.ESHOP5.Entity.t_bd_item_info, bool>>>();
            pluinQuery.Add(s => s.item_no == t_cmf.item_no);
            int pluinRecordCount = 0;
            var item_bd = Repository.Query<EVMETOR.ESHOP5.Entity.t_bd_item_info, string>(pluinQuery, null, true, null, null, out pluinRecordCount).FirstOrDefault();

            var branchQuery = new List<System.Linq.Expressions.Expression<Func<EVMETOR.ESHOP5.Entity.t_bd_branch_info, bool>>>();

            // The branch table is loaded once with an empty filter and then searched four times by
            // prefix and trade type.
            var branchList = Repository.Query<EVMETOR.ESHOP5.Entity.t_bd_branch_info, string>(branchQuery, null, true, null, null, out pluinRecordCount);

            var masterModel = new DOMasterDominDTO();
            masterModel.oper_date = DateTime.Now;
            masterModel.oper_id = operId;
            masterModel.oper_name = operName;

            // The sending side is the trade_type "5" branch that prefixes the sale line's
            // d_branch_no.
            masterModel.branch_no = branchList.Where(a => orderSaleflow.d_branch_no.StartsWith(a.branch_no) && a.trade_type == "5").FirstOrDefault().branch_no;
            masterModel.branch_name = branchList.Where(a => orderSaleflow.d_branch_no.StartsWith(a.branch_no) && a.trade_type == "5").FirstOrDefault().branch_name;


            // The receiving side is the first branch whose trade_type is not "5" and whose number
            // prefixes the sale line's g_branch_no.
            masterModel.d_branch_no = branchList.Where(a => orderSaleflow.g_branch_no.StartsWith(a.branch_no) && a.trade_type != "5").FirstOrDefault().branch_no;
            masterModel.d_branch_name = branchList.Where(a => orderSaleflow.g_branch_no.StartsWith(a.branch_no) && a.trade_type != "5").FirstOrDefault().branch_name;


            masterModel.order_man = operId;
            masterModel.order_manName = operName;
            masterModel.memo = "蛋糕预订开始配送自动生成调拨出库单,预订单号：" + t_cmf.sheet_no;
            // The sheet total is the sale line's sale_money, not a recomputed item price.
            masterModel.sheet_amt = orderSaleflow.sale_money;



            List<DODetailDominDTO> dto_items = new List<DODetailDominDTO>();

            var new_item = new DODetailDominDTO();
            // The single detail row starts as a mapped copy of the item master. It is then
            // overridden with the sale quantity, money and price, a zero tax and row/flow id 1,
            // and the recipe note is carried in memo.
            AutoMapperHelper.MapTo<EVMETOR.ESHOP5.Entity.t_bd_item_info, DODetailDominDTO>(item_bd, new_item);
            new_item.flow_id = 1;
            new_item.row_id = 1;
            new_item.large_qty = 1;
            new_item.real_qty = orderSaleflow.sale_qnty;//*数量
            new_item.sub_amt = orderSaleflow.sale_money;//*进货金额
            new_item.tax = 0;
            new_item.memo = "做法：" + orderSaleflow.maf_price_memo;
            new_item.price = orderSaleflow.sale_price;//*实售价
            dto_items.Add(new_item);

            // The sheet is saved, then auto-approved with the same detail list. The approved sheet
            // is returned, or null if saving produced nothing.
            masterModel = do_Domin.SaveSheet(masterModel, dto_items, operId, branchNo, operName, branchName);

            //自动审核
            if (masterModel != null)
            {
                return do_Domin.ApproveSheet(masterModel, dto_items, operId, operName, branchNo, branchName);
            }

            return null;

        }

        /// <summary>
        /// Builds the filters only from the conditions dictionary. Null conditions or no recognised
        /// keys give an empty list, meaning no filtering.
        /// </summary>
        protected virtual List<System.Linq.Expressions.Expression<Func<EVMETOR.ESHOP5.Entity.t_CustomMake_flow, bool>>> CreateQueryDTOWhereExpression(Dictionary<string, JToken> conditions, string currentBranchNo, string CurrentBranchTradeType, string currentOperId)
        {
            var queryDTOs = new List<System.Linq.Expressions.Expression<Func<EVMETOR.ESHOP5.Entity.t_CustomMake_flow, bool>>>();
            if (conditions != null)
            {

                if (conditions.ContainsKey("sheet_no") == true)
                {
                    // Trimmed sheet number matched as a substring. A blank value adds no filter.
                    string sheet_no = conditions["sheet_no"].ToObject<string>().Trim();
                    if (!string.IsNullOrEmpty(sheet_no))
                        queryDTOs.Add(t => t.sheet_no.Contains(sheet_no));
                }
                if (conditions.ContainsKey("orderStateIndex") == true)
                {
                    // Index 0 means all states. 1–3 select make_state "0"–"2" and 4–6 select
                    // delevery_state "0"–"2": for example, 5 matches delevery_state "1". Values 7
                    // and above add no filter.
                    int index = conditions["orderStateIndex"].ToObject<int>();
                    if (index != 0)
                    {
                        //生产中待审批+待领取                        
                        if (index < 4)
                        {
                            queryDTOs.Add(t => t.make_state == (index - 1).ToString());
                        }

                        //待配送+已配送
                        if (index >= 4 && index < 7)
                        {
                            queryDTOs.Add(t => t.delevery_state == (index - 4).ToString());
                        }
                    }
                }
            }

            return queryDTOs;
        }
    }

}
