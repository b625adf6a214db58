/*
 * Maps a branch record keyed by branch_no, with its name and trade_type.
 */
using System.ComponentModel.DataAnnotations;

namespace EVMETOR.ESHOP5.Entity
{
    /// <summary>
    /// 机构档案
    /// </summary>
    public class t_bd_branch_info
    {
        [Key]
        public string branch_no { get; set; }

        public string branch_name { get; set; }

        public string trade_type { get; set; }
    }
}
