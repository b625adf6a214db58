/*
 * Result types for license operations. LockOperResult mirrors Response but types Code as
 * LockOperResultCode. LockLoginResultData carries encrypted content, a signature, a dynamic key
 * and lock details. LockGrantResultData describes the lock and its registered customer, and
 * OnlineUser describes one logged-in operator.
 */
namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 许可操作结果
    /// </summary>
    public class LockOperResult<T>
    {
        public LockOperResultCode Code { get; set; }

        public string Message { get; set; }

        public string Version { get; set; }

        public T Data { get; set; }
    }

    /// <summary>
    /// 登录/在线/加解密 许可结果数据
    /// </summary>
    public class LockLoginResultData
    {
        public string Content { get; set; }

        public string Sign { get; set; }

        public string DynamicKey { get; set; }

        public bool IsOnline { get; set; }

        public LockState State { get; set; }

        public LockType Type { get; set; }

        public string LockNo { get; set; }

        public string SerialNo { get; set; }

        /// <summary>
        /// Kept as a string, so any date parsing is left to the reader.
        /// </summary>
        public string SysNewDate { get; set; }

        public string ControlIdentification { get; set; }

        public string RegNum { get; set; }

        public string BranchRegNum { get; set; }

        public string Customer { get; set; }
    }

    /// <summary>
    /// 锁信息及使用单位
    /// </summary>
    public class LockGrantResultData
    {
        public string LockNo { get; set; }

        public string SerialNo { get; set; }

        public LockState State { get; set; }

        public int ClientNumber { get; set; }

        public string Customer { get; set; }

        public string Area { get; set; }

        public string RegisterDate { get; set; }

        public string PurchaseDate { get; set; }

        public string Agent { get; set; }

        public int BranchNumber { get; set; }

        public bool IsDemo { get; set; }
    }

    /// <summary>
    /// 在线用户
    /// </summary>
    public class OnlineUser
    {
        /// <summary>
        /// OnlineUser keeps snake-case names and string types for every field, including the online
        /// flags and times. AutoMapperHelper matches names exactly, so renaming these breaks
        /// copying into or out of them.
        /// </summary>
        public string row_number { get; set; }

        public string branch_no { get; set; }

        public string oper_id { get; set; }

        public string web_online { get; set; }

        public string pos_online { get; set; }

        public string web_time { get; set; }

        public string pos_time { get; set; }

        public string guid { get; set; }

        public string kz_online { get; set; }
    }
}
