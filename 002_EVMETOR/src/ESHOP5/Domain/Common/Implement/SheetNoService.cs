/*
 * Issues sheet numbers per prefix and branch by reading the current maximum from the matching
 * table and adding one.
 */
using System;
using System.Linq;
using EVMETOR.ESHOP5.Domain.Common.Contract;
using EVMETOR.ESHOP5.Infrastructure.Repositories;

namespace EVMETOR.ESHOP5.Domain.Common.Implement
{
    /// <summary>
    /// 单据号：在该类单据所在表中取当天同前缀同机构的最大单号，流水加 1
    /// </summary>
    public class SheetNoService : ISheetNoService
    {
        public string GetSheetNo(string prefix, string branchNo)
        {
            // For prefix "DO" and branch "001", the head is "DO001" followed by six server-local
            // date digits. Prefixes other than RL and FH are looked up in t_im_sheet_master.
            string head = prefix + branchNo + DateTime.Now.ToString("yyMMdd");
            string last;
            using (var db = new EshopRepository())
            {
                switch (prefix)
                {
                    case "RL":
                        //原料变化单
                        last = db.t_bd_item_replace_master.Where(m => m.sheet_no.StartsWith(head)).Max(m => m.sheet_no);
                        break;
                    case "FH":
                        //中央分货单
                        last = db.t_bak_fenhuo.Where(m => m.flow_no.StartsWith(head)).Max(m => m.flow_no);
                        break;
                    default:
                        //库存单据（MC 裱花单、DO 调拨出库、DI 调拨入库）
                        last = db.t_im_sheet_master.Where(m => m.sheet_no.StartsWith(head)).Max(m => m.sheet_no);
                        break;
                }
            }
            // A string Max works because the serial is zero-padded. A last number ending in 0007
            // yields 0008, a day with no match starts at 0001, and a non-numeric tail makes
            // int.Parse throw.
            int seq = last == null ? 1 : int.Parse(last.Substring(head.Length)) + 1;
            return head + seq.ToString("0000");
        }
    }
}
