namespace EVMETOR.ESHOP5.Domain.Common.Contract
{
    /// <summary>
    /// 单据号
    /// </summary>
    public interface ISheetNoService
    {
        /// <summary>
        /// 取新单据号：前缀 + 机构 + yyMMdd + 4 位流水
        /// </summary>
        string GetSheetNo(string prefix, string branchNo);
    }
}
