/*
 * Writes store-to-store transfer sheets into the shared stock tables. SaveSheet inserts an
 * unapproved DO master with its lines. ApproveSheet flips that master to approved. DealQuickDI
 * builds the matching DI sheet for the receiving store, already approved and linked back to the DO
 * through voucher_no. Each method opens its own EshopRepository and commits with a single Save, so
 * a sheet's master and lines are written together. Exceptions are logged and reported as a null
 * result or an unchanged docid rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMETOR.ESHOP5.AutoMapper;
using EVMETOR.ESHOP5.Common;
using EVMETOR.ESHOP5.Domain.Common.Implement;
using EVMETOR.ESHOP5.Entity;
using EVMETOR.ESHOP5.Infrastructure.Repositories;

namespace EVMETOR.ESHOP5.Domain.Mft.Implement
{
    /// <summary>
    /// 店间直调：出库单（trans_no = DO）与直调入库单（trans_no = DI）
    /// </summary>
    public class DODomain
    {
        /// <summary>
        /// 保存直调出库单（未审核），失败返回 null
        /// </summary>
        public DOMasterDominDTO SaveSheet(DOMasterDominDTO master, List<DODetailDominDTO> details, string operId, string branchNo, string operName, string branchName)
        {
            try
            {
                // The number is drawn for the caller's branchNo, not master.branch_no. It is
                // written back onto master, so the returned DTO carries it.
                master.sheet_no = new SheetNoService().GetSheetNo("DO", branchNo);
                using (var db = new EshopRepository())
                {
                    // approve_flag "0" marks the sheet as unapproved. ApproveSheet only picks up
                    // masters whose flag is not "1".
                    db.Add(new t_im_sheet_master
                    {
                        sheet_no = master.sheet_no,
                        trans_no = "DO",
                        branch_no = master.branch_no,
                        d_branch_no = master.d_branch_no,
                        oper_id = operId,
                        oper_date = master.oper_date,
                        order_man = master.order_man,
                        sheet_amt = master.sheet_amt,
                        approve_flag = "0",
                        memo = master.memo
                    });
                    foreach (var d in details)
                    {
                        // Line columns, including flow_id, come from the DTO, and only sheet_no is
                        // overwritten. Since (sheet_no, flow_id) is the detail key, two DTOs with
                        // the same flow_id make the save fail and the method return null.
                        var row = AutoMapperHelper.MapTo<t_im_sheet_detail>(d);
                        row.sheet_no = master.sheet_no;
                        db.Add(row);
                    }
                    // A single SaveChanges call commits the master and all lines together, or none
                    // of them if it throws.
                    db.Save();
                }
                return master;
            }
            catch (Exception ex)
            {
                Logger.Error("保存直调出库单", ex);
                return null;
            }
        }

        /// <summary>
        /// 审核直调出库单，失败返回 null
        /// </summary>
        public DOMasterDominDTO ApproveSheet(DOMasterDominDTO master, List<DODetailDominDTO> details, string operId, string operName, string branchNo, string branchName)
        {
            try
            {
                using (var db = new EshopRepository())
                {
                    // Because of the approve_flag filter, an unknown sheet_no or a second approval
                    // of the same sheet returns null without writing anything.
                    var sheet = db.t_im_sheet_master.Where(m => m.sheet_no == master.sheet_no && m.approve_flag != "1").FirstOrDefault();
                    if (sheet == null)
                        return null;
                    sheet.approve_flag = "1";
                    sheet.confirm_man = operId;
                    // work_date takes the server clock at the moment of approval.
                    sheet.work_date = DateTime.Now;
                    db.Save();
                }
                return master;
            }
            catch (Exception ex)
            {
                Logger.Error("审核直调出库单", ex);
                return null;
            }
        }

        /// <summary>
        /// 按已审核的直调出库单生成并审核直调入库单，docid 返回入库单号（失败时不变）
        /// </summary>
        public void DealQuickDI(t_im_sheet_master doMaster, List<t_im_sheet_detail> doDetails, string operId, ref string docid)
        {
            try
            {
                // The DI number is drawn for the receiving branch, which is the DO's d_branch_no.
                string sheetNo = new SheetNoService().GetSheetNo("DI", doMaster.d_branch_no);
                using (var db = new EshopRepository())
                {
                    // branch_no and d_branch_no are swapped relative to the DO. The DI therefore
                    // belongs to the receiving store and names the sending store, and voucher_no
                    // keeps the DO sheet number as the link.
                    db.Add(new t_im_sheet_master
                    {
                        sheet_no = sheetNo,
                        trans_no = "DI",
                        branch_no = doMaster.d_branch_no,
                        d_branch_no = doMaster.branch_no,
                        voucher_no = doMaster.sheet_no,
                        oper_id = operId,
                        oper_date = DateTime.Now,
                        order_man = operId,
                        sheet_amt = doMaster.sheet_amt,
                        approve_flag = "1",
                        confirm_man = operId,
                        work_date = DateTime.Now,
                        memo = doMaster.memo
                    });
                    foreach (var d in doDetails)
                    {
                        var row = AutoMapperHelper.MapTo<t_im_sheet_detail>(d);
                        // Lines keep the DO's flow_id, item and amounts; only sheet_no is
                        // repointed to the new DI number.
                        row.sheet_no = sheetNo;
                        db.Add(row);
                    }
                    db.Save();
                }
                // Reached only after Save returns, so a changed docid means the DI was committed.
                docid = sheetNo;
            }
            catch (Exception ex)
            {
                Logger.Error("生成直调入库单", ex);
            }
        }
    }
}
