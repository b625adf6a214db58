/*
 * Enumerations for the license code: a result code, lock registration state, lock type, and the
 * numbered request identifiers that LicenseRequest.RequId carries.
 */
namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 许可操作结果代码（与许可服务返回的 Code 一致，0 为成功）
    /// </summary>
    public enum LockOperResultCode
    {
        /// <summary>
        /// A code outside these two members still fits in the enum when cast, since C# enums hold
        /// any int value.
        /// </summary>
        Success = 0,
        Failure = -1
    }

    /// <summary>
    /// 锁注册状态
    /// </summary>
    public enum LockState
    {
        Unregister = 0,
        Register = 1
    }

    /// <summary>
    /// 锁类型
    /// </summary>
    public enum LockType
    {
        SoftLock = 0,
        HardLock = 1
    }

    /// <summary>
    /// 许可服务请求编号
    /// </summary>
    public enum LicenseRequestId
    {
        iRequestLoginV2 = 1,
        iRequestOnLineV2 = 2,
        iRequestLogout = 3,
        iRequestPrint = 4,
        iRequestGrantInfoV2 = 5,
        iRequestForciblyOut = 6,
        iRequestVersion = 7,
        iRequestRegistered = 8,
        iRequestDelay = 9,
        iRequestCheckFunValueV2 = 10,
        iRequestCheckFaceRecognitionV2 = 11,
        iRequestEncryptStr2020 = 12,
        iRequestDecryptStr2020 = 13,
        iRequestDecryptBatchAmt = 14
    }
}
