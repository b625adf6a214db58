/*
 * Carries the same columns as t_bak_multiSpec plus bakSaveMode, so one list can pass rows together
 * with what to do with each. NotMapped keeps Entity Framework from giving it a table, and it has
 * no DbSet in EshopRepository.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace EVMETOR.ESHOP5.Entity
{
    /// <summary>
    /// 商品多规格保存行（t_bak_multiSpec 的列加保存方式 add/update/delete）
    /// </summary>
    [NotMapped]
    public class t_bak_multiSpecMaster
    {
        public int Id { get; set; }

        public string item_no { get; set; }

        public string spec_item_no { get; set; }

        public string spec_item_easyname { get; set; }

        public string status { get; set; }

        public string oper { get; set; }

        public DateTime? updated { get; set; }

        public string bakSaveMode { get; set; }
    }
}
