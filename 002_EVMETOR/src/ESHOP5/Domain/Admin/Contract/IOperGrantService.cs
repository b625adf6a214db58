using System.Collections.Generic;

namespace EVMETOR.ESHOP5.Domain.Admin.Contract
{
    /// <summary>
    /// 操作员授权
    /// </summary>
    public interface IOperGrantService
    {
        /// <summary>
        /// 操作员的数据权限，每种权限类型一项
        /// </summary>
        List<DataRightDTO> GetDataRights(string operId);
    }

    /// <summary>
    /// 数据权限类型
    /// </summary>
    public enum DataRightType
    {
        /// <summary>
        /// 价格-基础资料-商品类别
        /// </summary>
        Price_BasicData_Item = 1
    }

    /// <summary>
    /// 一种数据权限及其授权的编码
    /// </summary>
    public class DataRightDTO
    {
        public DataRightType dataRightType { get; set; }

        public List<string> typeList { get; set; }
    }
}
