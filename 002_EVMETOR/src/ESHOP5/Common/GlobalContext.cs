/*
 * Exposes the logged-in operator's GlobalVar from the ASP.NET session under the key "Gvar", and
 * only reads it. GlobalVar is a plain bag of operator, branch, stock and key strings.
 */
using System.Web;

namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 登录后的全局变量（保存在会话中）
    /// </summary>
    public static class GlobalContext
    {
        /// <summary>
        /// 会话中保存全局变量的键
        /// </summary>
        private const string GVAR_SESSION_KEY = "Gvar";

        /// <summary>
        /// 当前会话的全局变量，未登录时为 null
        /// </summary>
        public static GlobalVar Gvar
        {
            get
            {
                // Outside a request, such as on a background thread, HttpContext.Current is null,
                // and a sessionless request has a null Session. Both cases give null and do not
                // throw, as does a stored value of another type.
                var session = HttpContext.Current == null ? null : HttpContext.Current.Session;
                return session == null ? null : session[GVAR_SESSION_KEY] as GlobalVar;
            }
        }
    }

    /// <summary>
    /// 登录操作员的全局变量
    /// </summary>
    public class GlobalVar
    {
        public string OperGuid { get; set; }

        public string OperId { get; set; }

        public string OperName { get; set; }

        public string LoginBranchNo { get; set; }

        public string BranchName { get; set; }

        public string BranchTradeType { get; set; }

        public string StockNo { get; set; }

        public string StockName { get; set; }

        public string TradeVersion { get; set; }

        public string DynamicKey { get; set; }
    }
}
