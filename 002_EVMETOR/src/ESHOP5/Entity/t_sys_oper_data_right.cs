/*
 * Maps one data-access grant. The three-part key of oper_id, right_type and type_value lets an
 * operator hold many values per type, but each only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EVMETOR.ESHOP5.Entity
{
    /// <summary>
    /// 操作员数据权限（right_type 为 DataRightType 的值，type_value 为授权的编码，如商品类别）
    /// </summary>
    public class t_sys_oper_data_right
    {
        [Key, Column(Order = 0)]
        public string oper_id { get; set; }

        [Key, Column(Order = 1)]
        public int right_type { get; set; }

        [Key, Column(Order = 2)]
        public string type_value { get; set; }
    }
}
