/*
 * Records a cake-decorating sheet as one MC master plus its lines in the stock tables. The
 * master's d_branch_no holds the DTO's bom_branch_no. Lines are numbered here: first the finished
 * item taken from the master DTO, then each raw material from details in list order. Everything is
 * committed by one Save. On any exception the method logs it, copies its message to rinfo and
 * returns null.
 */
using System;
using System.Collections.Generic;
using EVMETOR.ESHOP5.Common;
using EVMETOR.ESHOP5.Domain.Common.Implement;
using EVMETOR.ESHOP5.Entity;
using EVMETOR.ESHOP5.Infrastructure.Repositories;

namespace EVMETOR.ESHOP5.Domain.Mft.Implement
{
    /// <summary>
    /// 裱花单（库存单据 trans_no = MC）
    /// </summary>
    public class MCDomain
    {
        /// <summary>
        /// 保存裱花单：主表，第 1 行为制作的商品，其后为原料明细。失败时返回 null，原因写入 rinfo
        /// </summary>
        public MCMasterDominDTO SaveSheet(MCMasterDominDTO master, List<MCDetailDominDTO> details, string operId, string branchNo, string operName, string branchName, ref string rinfo)
        {
            try
            {
                master.sheet_no = new SheetNoService().GetSheetNo("MC", branchNo);
                using (var db = new EshopRepository())
                {
                    db.Add(new t_im_sheet_master
                    {
                        sheet_no = master.sheet_no,
                        trans_no = "MC",
                        branch_no = master.branch_no,
                        d_branch_no = master.bom_branch_no,
                        oper_id = operId,
                        oper_date = master.oper_date,
                        order_man = master.order_man,
                        sheet_amt = master.sheet_amt,
                        approve_flag = "0",
                        memo = master.memo
                    });
                    // flow_id 1 is the made item. The pre-increment gives raw materials 2, 3 and
                    // so on; with two detail rows the sheet has flow_ids 1, 2 and 3. This keeps
                    // the (sheet_no, flow_id) key unique without reading any flow_id from the
                    // DTOs.
                    int flowId = 1;
                    // The made-item line is priced from the master: its quantity is Com_item_qty
                    // and its sub_amt is the whole sheet_amt.
                    db.Add(new t_im_sheet_detail
                    {
                        sheet_no = master.sheet_no,
                        flow_id = flowId,
                        item_no = master.bom_item_no,
                        real_qty = master.Com_item_qty,
                        price = master.price,
                        sub_amt = master.sheet_amt
                    });
                    foreach (var d in details)
                    {
                        db.Add(new t_im_sheet_detail
                        {
                            sheet_no = master.sheet_no,
                            flow_id = ++flowId,
                            item_no = d.item_no,
                            real_qty = d.real_qty,
                            price = d.price,
                            sub_amt = d.sub_amt
                        });
                    }
                    db.Save();
                }
                return master;
            }
            catch (Exception ex)
            {
                Logger.Error("保存裱花单", ex);
                // rinfo is written only here. On success it keeps whatever value the caller passed
                // in.
                rinfo = ex.Message;
                return null;
            }
        }
    }
}
