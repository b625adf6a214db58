/*
 * Wraps the requests this program sends to a licensing service over HTTP. Each private operation
 * builds a LicenseRequest with a request id, the database name and operation data, then passes it
 * to LicenseV2Request. LicenseV2Request first calls LicenseInit to reset the URL, AES key, AES
 * vector and RSA public key fields, then HttpPost AES-encrypts the JSON, wraps it in a Request
 * envelope and posts it, retrying once on failure. Some callers verify the reply's RSA signature,
 * and most AES-decrypt Content as GB2312 and parse an inner Response<string> whose Data is a tab-
 * or line-separated record. Most errors become a -1 or false return with a message carrying a
 * numeric code, but the string encrypt and decrypt methods rethrow them as LicHelperException.
 */
using EVMETOR.ESHOP5.Common;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace EVMETOR.ALBELIX.WebApi
{
    /// <summary>
    /// 授权验证管理类
    /// </summary>
    public class AdmController
    {
        /// <summary>
        /// 请求URL
        /// </summary>
        private string _url = string.Empty;

        /// <summary>
        /// 通讯AESKey
        /// </summary>
        private string _BS_AESKEY = string.Empty;
        /// <summary>
        /// 通讯AES向量
        /// </summary>
        private string _BS_AESVOR = string.Empty;

        /// <summary>
        /// 公钥
        /// </summary>
        private StringBuilder _pubKeyPem;

        /// <summary>
        /// 锁登录 柜台
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int LoginSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // The message is cleared and result is preset to Failure with empty Content and Sign.
            // Any exit through the catch therefore leaves the caller an object it can read.
            message = string.Empty;
            result = new LockOperResult<LockLoginResultData>()
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData()
                {
                    Content = string.Empty,
                    Sign = string.Empty,
                }
            };
            try
            {
                // Data is Db_V wrapped in "[*]" markers on both sides, so a Db_V of "X" is sent as
                // "[*]X[*]", and an empty Db_V sends an empty string. A null branchNo or operId
                // throws in Trim, and the catch turns that into -1.
                LicenseRequest requLogin = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestLoginV2,
                    ProductId = LicenseHelperV2Common.ProductId,//产品编号
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = flag,
                    SysGuid = sysGuid,
                    Data = (string.IsNullOrEmpty(LicenseHelperV2Common.Db_V)) ? "" : ("[*]" + LicenseHelperV2Common.Db_V + "[*]"),
                };

                // In this format string, placeholder {3} is flag and {2} is the serialized
                // request, so the arguments are not in placeholder order.
                Logger.LogNew(string.Format("LoginSoftV2  Begin  operId:{0} branchNo :{1} flag:{3}   para:{2}", operId, branchNo, Newtonsoft.Json.JsonConvert.SerializeObject(requLogin), flag));

                // LicenseV2Request wraps every transport or parse error in a LicHelperException,
                // which the catch below turns into a 9010 message.
                Response<DataContent> resp = LicenseV2Request(requLogin);
                // With flag 1 (static key), the reply is neither verified nor decrypted here. The
                // still-encrypted Content and its Sign are copied to result for the caller to
                // handle, and the method returns 0 without touching the stored dynamic key.
                if (requLogin.Flag == 1)
                {
                    result.Code = (LockOperResultCode)resp.Code;
                    result.Message = (resp.Message ?? string.Empty);
                    result.Version = resp.Version;
                    result.Data.Content = resp.Data.Content;
                    result.Data.Sign = resp.Data.Sign;

                    Logger.LogNew(string.Format("LoginSoftV2  POS End  operId:{0} branchNo :{1} flag:{3}   result:{2}", operId, branchNo, Newtonsoft.Json.JsonConvert.SerializeObject(result), flag));

                    return 0;
                }

                // _pubKeyPem is only filled by LicenseInit, which LicenseV2Request has just run,
                // so this check must follow the request. The signature is checked as SHA1 over the
                // GB2312 bytes of the encrypted Content.
                if (SignatureTool.RSACheckContent(resp.Data.Content, resp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false) == true)
                {
                    // The flag-0 reply is decrypted with the fixed key and vector from
                    // LicenseInit, not with the caller's dynamicKey.
                    string clearInfo = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    // Only the length of the clear text is logged here. The full contents,
                    // including the dynamic key, are logged later in masked form.
                    Logger.LogNew(string.Format("LoginSoftV2  End  operId:{0} branchNo :{1} flag:{3}   result2:{2}", operId, branchNo, clearInfo.Length, flag));
                    Response<string> response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(clearInfo);

                    // Deserialization yields null for an empty reply; turning that into an
                    // exception routes it to the 9010 message.
                    if (response == null)
                    {
                        throw new LicHelperException("服务返回的信息异常！");
                    }
                    // Code, Message and Version are copied before the field checks below. If a
                    // later check throws, result.Code may already hold the server's code while the
                    // method returns -1, so callers must go by the return value.
                    result.Code = (LockOperResultCode)response.Code;
                    result.Message = (response.Message ?? string.Empty);
                    result.Version = response.Version;

                    // The record needs at least 14 tab-separated fields, indexed 0 to 13. A
                    // shorter record throws IndexOutOfRangeException, which ends in -1.
                    string[] onlineInfo = response.Data.Split('\t');
                    //超时判断
                    DateTime serTime = DateTime.ParseExact(onlineInfo[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                    // The server time above must match "yyyy-MM-dd HH:mm:ss" exactly, or
                    // ParseExact throws. The skew check is symmetric: with server 10:00, a local
                    // time of 10:46 or 09:14 gives 46 minutes and is rejected, while exactly 45
                    // minutes passes.
                    TimeSpan dvalue = DateTime.Now - serTime;
                    if (Math.Abs(dvalue.TotalMinutes) > 45)
                    {
                        throw new LicHelperException("服务返回的数据超时无效");
                    }

                    // TryParse leaves 0 for a non-numeric product field. That then fails the
                    // comparison below unless ProductId itself is 0.
                    int productId = 0;
                    string branchNoSer = onlineInfo[1];
                    string operIdSer = onlineInfo[2];
                    int.TryParse(onlineInfo[3], out productId);
                    // Branch and operator are compared case-insensitively against the trimmed
                    // request values. Any mismatch, or a different product, rejects the whole
                    // reply.
                    if (!branchNoSer.Equals(requLogin.BranchNo.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
                        !operIdSer.Equals(requLogin.OperId.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
                        productId != requLogin.ProductId)
                    {
                        throw new LicHelperException("服务返回的登录数据异常");
                    }
                    // Field 4 is the dynamic key that is later compared with the stored one and
                    // persisted.
                    result.Data.DynamicKey = onlineInfo[4];
                    int iState = 0;
                    int iType = 0;
                    // Unparseable state or type fields become 0 before being cast to LockState and
                    // LockType.
                    int.TryParse(onlineInfo[5], out iState);
                    int.TryParse(onlineInfo[6], out iType);
                    result.Data.State = (LockState)iState;
                    result.Data.Type = (LockType)iType;
                    result.Data.LockNo = onlineInfo[7];
                    result.Data.SerialNo = onlineInfo[8];
                    result.Data.SysNewDate = onlineInfo[9];
                    result.Data.ControlIdentification = onlineInfo[10];//管控机构

                    result.Data.RegNum = onlineInfo[11];//终端总授权
                    result.Data.BranchRegNum = onlineInfo[12];//本地终端总授权
                    result.Data.Customer = onlineInfo[13];
                    // Every occurrence of the dynamic key in the serialized result is replaced by
                    // "***" before logging.
                    string logResult = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                    if (!string.IsNullOrEmpty(result.Data.DynamicKey))
                    {
                        logResult = logResult.Replace(result.Data.DynamicKey, "***");
                    }
                    Logger.LogNew(string.Format("LoginSoftV2  End  operId:{0} branchNo :{1} flag:{3}   result3:{2}", operId, branchNo, logResult, flag));
                }
                else
                {
                    throw new LicHelperException("服务返回的数据验签失败");
                }

                #region Content取出动态键 判断是否需要更新改变数据库动态键？
                // The key is written only when it differs from LicenseHelperV2Common.DynamicKey.
                // The in-memory value is set first, then DbDynamicKey stores it, so repeated
                // logins with the same key do not touch the database.
                if (!string.IsNullOrEmpty(result.Data.DynamicKey))
                {
                    string cfgKey = LicenseHelperV2Common.DynamicKey;
                    if (!cfgKey.Equals(result.Data.DynamicKey))
                    {
                        LicenseHelperV2Common.DynamicKey = result.Data.DynamicKey;
                        //入库
                        LicenseHelperV2Common.DbDynamicKey(result.Data.DynamicKey);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Code 9010 marks login failures. The server or exception text follows the colon.
                message = "请求许可服务异常[9010]:" + ex.Message;
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 在线刷新 柜台
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int OnlineRefreshSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // Unlike LoginSoftV2, message is not cleared here. IsOnline starts false so that every
            // path that does not reach the field check reports offline.
            result = new LockOperResult<LockLoginResultData>()
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData()
                {
                    IsOnline = false,
                    Content = string.Empty,
                    Sign = string.Empty,
                }
            };
            try
            {
                // Data is left empty for both flag values. The current dynamic key is used only
                // locally, as the decryption key below.
                LicenseRequest reqCheck = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestOnLineV2,
                    ProductId = LicenseHelperV2Common.ProductId,//产品编号
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = flag,
                    SysGuid = sysGuid,
                    // 0 是动态键  1 是静态密钥  
                    // 动态键传当前动态键
                    // 静态密钥不需要传地
                    Data = string.Empty,
                };
                // For both flag values, the signature is verified before any decryption is
                // attempted.
                Response<DataContent> resp = LicenseV2Request(reqCheck);
                if (SignatureTool.RSACheckContent(resp.Data.Content, resp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false) == true)
                {
                    string clearInfo = string.Empty;
                    Response<string> response = null;
                    try
                    {
                        // An empty dynamicKey with flag 0 falls back to the stored
                        // LicenseHelperV2Common.DynamicKey, the value LoginSoftV2 saves. With flag
                        // 1, an empty key is passed to AESDecrypt unchanged.
                        if (string.IsNullOrEmpty(dynamicKey) && reqCheck.Flag == 0)
                        {
                            dynamicKey = LicenseHelperV2Common.DynamicKey;
                        }

                        // Unlike the other operations, this reply is decrypted with the dynamic
                        // key as the AES key, paired with the fixed vector.
                        clearInfo = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", dynamicKey, _BS_AESVOR);
                        // Deserialization runs only when the clear text contains both the "Code"
                        // and "Data" property names. A wrong key or garbled text, or any exception
                        // in this block, is swallowed and leaves response null.
                        if (clearInfo.IndexOf("\"Code\"") >= 0 && clearInfo.IndexOf("\"Data\"") >= 0)
                        {
                            response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(clearInfo);
                        }
                    }
                    catch { }
                    
                    // If response is still null, the method returns 0 with result at Failure and
                    // IsOnline false, and it sets no message.
                    if (response != null)
                    {
                        result.Code = (LockOperResultCode)response.Code;
                        result.Message = (response.Message ?? string.Empty);
                        result.Version = response.Version;

                        // With flag 1, the caller gets the still-encrypted Content and Sign, and
                        // no field checks are made.
                        if (reqCheck.Flag == 1)
                        {
                            result.Data.Content = resp.Data.Content;
                            result.Data.Sign = resp.Data.Sign;
                        }
                        else
                        {
                            // Fields 0 to 3 share LoginSoftV2's layout: time, branch, operator and
                            // product. Field 4 is the online marker, so at least 5 fields are
                            // needed.
                            string[] onlineInfo = response.Data.Split('\t');
                            //超时判断
                            DateTime serTime = DateTime.ParseExact(onlineInfo[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                            TimeSpan dvalue = DateTime.Now - serTime;
                            if (Math.Abs(dvalue.TotalMinutes) > 45)
                            {
                                throw new LicHelperException("服务返回的数据超时无效");
                            }

                            int productId = 0;
                            string branchNoSer = onlineInfo[1];
                            string operIdSer = onlineInfo[2];
                            int.TryParse(onlineInfo[3], out productId);
                            // A branch, operator or product mismatch does not throw, as it does in
                            // LoginSoftV2. It just leaves IsOnline false.
                            result.Data.IsOnline = false;
                            if (branchNoSer.Equals(reqCheck.BranchNo.Trim(), StringComparison.CurrentCultureIgnoreCase) &&
                                operIdSer.Equals(reqCheck.OperId.Trim(), StringComparison.CurrentCultureIgnoreCase) &&
                                productId == reqCheck.ProductId)
                            {
                                // Only an exact, case-sensitive "Y" counts as online.
                                result.Data.IsOnline = (onlineInfo[4].Equals("Y"));
                            }
                        }
                    }
                }
                else
                {
                    throw new LicHelperException("服务返回的数据验签失败");
                }
            }
            catch (Exception ex)
            {
                // Code 9011 marks refresh failures, including the timestamp skew exception thrown
                // above.
                message = "请求许可服务异常[9011]:" + ex.Message;

                return -1;
            }
            return 0;
        }


        /// <summary>
        /// 注销退出 柜台g
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int LogoutSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // Only the Code and Message of result are set on success. Data stays at the type's
            // default.
            result = new LockOperResult<LockLoginResultData>() { };
            try
            {
                LicenseRequest reqLogout = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestLogout,
                    ProductId = LicenseHelperV2Common.ProductId,//产品编号
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = flag,
                    SysGuid = sysGuid,
                    // 0 是动态键  1 是静态密钥  
                    // 动态键传当前动态键
                    // 静态密钥不需要传地
                    Data = string.Empty,
                };
                // This reply's signature is not checked. It is decrypted directly with the fixed
                // key, and the clear text replaces Content.
                Response<DataContent> resp = LicenseV2Request(reqLogout);
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                Response<string> response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                // A nonzero server code becomes an exception carrying the server's message, so the
                // caller sees it as "[9012]:" plus that message.
                if (response.Code != 0)
                {
                    throw new LicHelperException(response.Message);
                }
                // Because of the check above, the Code copied here is always 0.
                result.Code = (LockOperResultCode)response.Code;
                result.Message = response.Message;
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9012]:" + ex.Message;

                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 在线用户列表 柜台
        /// </summary>
        /// <param name="tradeV">交易版本</param>
        /// <param name="message"></param>
        /// <param name="queryBranchNo"></param>
        /// <param name="queryOperId"></param>
        /// <returns></returns>
        private List<OnlineUser> OnlineListSoftV2(string tradeV, ref string message, string queryBranchNo = "", string queryOperId = "")
        {
            // The list is never null. On failure it holds whatever rows were added before the
            // exception, which may be none.
            var onlineUserList = new List<OnlineUser>();
            try
            {
                // The query is sent under the fixed branch "0000" and operator "1001". Data
                // carries the optional filters as "branch\toperator", so with no filters it is
                // just "\t".
                LicenseRequest reqPrint = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestPrint,
                    ProductId = LicenseHelperV2Common.ProductId,//产品编号
                    BranchNo = "0000",
                    OperId = "1001",
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = queryBranchNo.Trim() + "\t" + queryOperId.Trim(),
                };
                // ListOnline throws on a nonzero code, and that exception lands in the catch below
                // with code 9013.
                Response<string> onlineResp = ListOnline(reqPrint);
                if (onlineResp.Code == 0)
                {
                    // Rows are separated by "\n" and fields by "\t". A row with fewer than 10
                    // fields, such as a trailing empty line, is skipped and uses no row number.
                    var lines = onlineResp.Data.Split(new string[] { "\n" }, StringSplitOptions.None);
                    int num = 1;

                    foreach (var line in lines)
                    {
                        var sinfo = line.Split(new string[] { "\t" }, StringSplitOptions.None);
                        if (sinfo.Length > 9)
                        {
                            // Field layout: 1 branch, 2 operator, 3 web flag, 4 pos flag, 5 web
                            // time, 6 pos time, 7 web guid, 8 pos guid, 9 kz flag. A flag counts
                            // as set only when it is exactly "1". The guid is taken from field 7
                            // when the web flag is set, otherwise from field 8.
                            var item = new OnlineUser()
                            {
                                row_number = "" + num,
                                branch_no = sinfo[1],
                                oper_id = sinfo[2],
                                web_online = (sinfo[3] == "1") ? "是" : "---",
                                pos_online = (sinfo[4] == "1") ? "是" : "---",
                                web_time = (sinfo[3] == "1") ? sinfo[5] : "---",
                                pos_time = (sinfo[4] == "1") ? sinfo[6] : "---",
                                guid = (sinfo[3] == "1") ? sinfo[7] : sinfo[8],
                                kz_online = (sinfo[9] == "1") ? "是" : "---",
                            };
                            // A user online on both web and pos is split into two rows, with the
                            // pos data cleared from item. Trace with num 1: item gets "1", the pos
                            // row gets "2" and is added first, then num becomes 3. The list order
                            // is therefore "2", "1", and the next line starts at "3".
                            if (sinfo[3] == "1" && sinfo[4] == "1")
                            {
                                item.pos_online = "---";
                                item.pos_time = "---";
                                item.kz_online = "---";
                                // In this split-off pos row, the pos and kz fields show "否" rather
                                // than "---" when their flags are not "1".
                                onlineUserList.Add(new OnlineUser()
                                {
                                    row_number = "" + (++num),
                                    branch_no = sinfo[1],
                                    oper_id = sinfo[2],
                                    web_online = "---",
                                    pos_online = (sinfo[4] == "1") ? "是" : "否",
                                    web_time = "---",
                                    pos_time = sinfo[6],
                                    guid = sinfo[8],
                                    kz_online = (sinfo[9] == "1") ? "是" : "否",
                                });
                            }
                            // The counter advances once per accepted line, on top of the extra
                            // step taken for a split line.
                            ++num;
                            onlineUserList.Add(item);

                        }
                    }
                }
                else if (!string.IsNullOrEmpty(onlineResp.Message))
                {
                    message = onlineResp.Message;
                }
                else
                {
                    message = "查询失败！";
                }
            }
            catch (Exception ex)
            {
                // The list is still returned after an error, so callers must check message to tell
                // an empty result from a failure.
                message = "请求许可服务异常[9013]:" + ex.Message;
            }
            return onlineUserList;
        }

        /// <summary>
        /// 授权信息 柜台
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int GrantInfoSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockGrantResultData> result, ref string message)
        {
            try
            {
                // Only the branch and operator are logged on entry. The full decrypted reply is
                // logged further down.
                Logger.LogNew(string.Format("GrantInfoSoftV2  Begin  operId:{0} branchNo :{1}  ", operId, branchNo));
                // result is built inside the try, so if it is never reached, the caller's result
                // keeps its incoming value.
                result = new LockOperResult<LockGrantResultData>()
                {
                    Code = LockOperResultCode.Failure,
                    Data = new LockGrantResultData(),
                    Message = string.Empty,
                };
                // Flag is always sent as 0 and SysGuid as empty; the flag and sysGuid parameters
                // are not used.
                LicenseRequest requLogout = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestGrantInfoV2,
                    ProductId = LicenseHelperV2Common.ProductId,//产品编号
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = 0,
                    SysGuid = string.Empty,    // 静态密钥不需要传地
                    Data = string.Empty,//执行动作数据
                };
                Response<DataContent> resp = LicenseV2Request(requLogout);
                // The signature is verified before decryption. A failed check falls through to the
                // throw below and ends in -1 with code 9014.
                if (SignatureTool.RSACheckContent(resp.Data.Content, resp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false) == true)
                {
                    // The decrypted clear text overwrites Content and is logged in full on the
                    // next line.
                    resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    Logger.LogNew(string.Format("GrantInfoSoftV2  End  operId:{0} branchNo :{1}  \r\n result: {2}", operId, branchNo, resp.Data.Content));
                    Response<string> response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                    result.Code = (LockOperResultCode)response.Code;
                    result.Message = response.Message;

                    // The record is split on "\r\n" into lines. The regex IgnoreCase option has no
                    // effect on this pattern.
                    string[] arrGrant = Regex.Split(response.Data, "\r\n", RegexOptions.IgnoreCase);
                    // At least 11 lines are needed to fill result.Data. With fewer, Data keeps its
                    // defaults, yet the method still returns 0 with the server's code.
                    if (arrGrant.Length >= 11)
                    {
                        int clientNumber = 0, branchNumber = 0;
                        int.TryParse(arrGrant[3], out clientNumber);
                        int.TryParse(arrGrant[9], out branchNumber);

                        result.Data.LockNo = arrGrant[0];
                        result.Data.SerialNo = arrGrant[1];
                        result.Data.State = (arrGrant[2].Equals("注册") ? LockState.Register : LockState.Unregister);
                        result.Data.ClientNumber = clientNumber;
                        result.Data.Customer = arrGrant[4];
                        result.Data.Area = arrGrant[5];
                        result.Data.RegisterDate = arrGrant[6];
                        result.Data.PurchaseDate = arrGrant[7];
                        result.Data.Agent = arrGrant[8];
                        result.Data.BranchNumber = branchNumber;
                        result.Data.IsDemo = (arrGrant[10].Equals("演示锁"));
                    }
                    // Success is decided by the signature check alone. The server code copied into
                    // result.Code is not checked here.
                    return 0;
                }
                throw new LicHelperException("服务返回的数据验签失败");
            }
            catch (Exception ex)
            {
                // Code 9014 marks failures. The full exception, including the stack, goes to the
                // log, while message carries only ex.Message.
                message = "请求许可服务异常[9014]:" + ex.Message;
                Logger.LogNew(string.Format("GrantInfoSoftV2  Error  operId:{0} branchNo :{1}  \r\n err: {2}", operId, branchNo, ex.ToString()));
            }
            // Every failure path, the failed signature check included, ends here with -1.
            return -1;
        }

        /// <summary>
        /// 踢人下线 柜台g
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="outOperId">待下线柜员号</param>
        /// <param name="outBranchNo">待下线机构号</param>
        /// <param name="outFlag">待下线标记（0-WEB应用程序端，1-程序服务，2-mis/pos程序端）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private bool ForceOutSoftV2(string sysGuid, string outOperId, string outBranchNo, int outFlag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                // The target is sent in Data as "branch\toperator\tflag", for example
                // "0101\t2002\t2". The request itself is issued as the fixed branch "0000" and
                // operator "1001". The result parameter is never assigned in this method.
                LicenseRequest reqForce = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestForciblyOut,
                    ProductId = LicenseHelperV2Common.ProductId,//产品编号
                    BranchNo = "0000",
                    OperId = "1001",
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = (outBranchNo.Trim() + "\t" + outOperId.Trim() + "\t" + outFlag.ToString()),
                };


                Logger.LogNew(string.Format("ForceOutSoftV2 开始踢人下线  Begin  operId:{0} branchNo :{1} flag:{3}   para:{2}", outOperId, outBranchNo, Newtonsoft.Json.JsonConvert.SerializeObject(reqForce), outFlag));

                // This reply's signature is not checked. The content is decrypted with the fixed
                // key and replaces the encrypted text in resp.
                Response<DataContent> resp = LicenseV2Request(reqForce);
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                // The whole response is logged after Content has been replaced by its clear text.
                Logger.LogNew(string.Format("ForceOutSoftV2 开始踢人下线结束  End  operId:{0} branchNo :{1} flag:{3}   result:{2}", outOperId, outBranchNo, Newtonsoft.Json.JsonConvert.SerializeObject(resp), outFlag));
                Response<string> response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                // A nonzero server code becomes an exception, so a refused request returns false
                // with a 9015 message.
                if (response.Code != 0)
                {
                    throw new LicHelperException(response.Message);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogNew(string.Format("ForceOutSoftV2 开始踢人下线发生异常：{0}", ex.ToString()));
                message = "请求许可服务异常[9015]:" + ex.Message;

            }
            return false;
        }

        /// <summary>
        /// 加密狗版本号请求 柜台g
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int LicenseVersionSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {

                // Flag is always 0. branchNo and operId are sent untrimmed, unlike most other
                // operations.
                result = new LockOperResult<LockLoginResultData>()
                {
                    Code = LockOperResultCode.Failure,
                    Data = new LockLoginResultData(),
                    Message = string.Empty,
                };
                LicenseRequest requLogout = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestVersion,
                    ProductId = LicenseHelperV2Common.ProductId,//产品编号
                    BranchNo = branchNo,
                    OperId = operId,
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = string.Empty,
                };
                // Transport errors are not caught by the inner try and still end in -1 with code
                // 9016.
                Response<DataContent> resp = LicenseV2Request(requLogout);
                string currv = "1.0.0.0";
                try
                {
                    //设备返回的信息
                    resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    Response<string> response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                    // A null inner Data throws in Trim and is swallowed, which also leaves the
                    // default.
                    if (!string.IsNullOrEmpty(response.Data.Trim())) currv = response.Data.Trim();
                }
                catch { }

                // Once the request itself succeeds, the method reports success, even when only the
                // default version is available.
                result.Code = 0;
                result.Message = string.Empty;
                result.Data.Content = currv;
                return 0;
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9016]:" + ex.Message;

            }
            return -1;
        }

        /// <summary>
        /// 注册 柜台g
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int RegisterSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {

            // result is replaced up front with a fresh object whose Data is left at its default.
            result = new LockOperResult<LockLoginResultData>();
            try
            {
                // The registration code arrives in sysGuid. It is trimmed and sent after a "1"
                // line, as "1\r\n<code>", under the fixed branch "0000" and operator "1001".
                string jiema = sysGuid;
                LicenseRequest reqRequest = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestRegistered,
                    ProductId = LicenseHelperV2Common.ProductId,//产品编号
                    BranchNo = "0000",
                    OperId = "1001",
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = "1" + "\r\n" + (jiema).Trim(),//注册码转义
                };
                // The reply is not decrypted, and its signature is not checked. Only the outer
                // Code and Message are copied, and 0 is returned whatever that code is, so callers
                // must inspect result.Code.
                Response<DataContent> resp = LicenseV2Request(reqRequest);
                result.Code = (LockOperResultCode)resp.Code;
                result.Message = (resp.Message);
                return 0;
            }
            catch (Exception ex)
            {
                // Code 9017 covers transport failures and a null sysGuid. In either case, result
                // keeps the empty object assigned above.
                message = "请求许可服务异常[9017]:" + ex.Message;

            }
            return -1;
        }
        /// <summary>
        /// 延长时间 柜台
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int DelaySoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                // The unlock code arrives in sysGuid and is sent trimmed as Data. A null value
                // throws here, before result is assigned.
                string jiema = sysGuid;
                LicenseRequest reqDelay = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestDelay,
                    ProductId = LicenseHelperV2Common.ProductId,//产品编号
                    BranchNo = branchNo,
                    OperId = operId,
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = jiema.Trim(),//解锁码转义
                };
                Response<DataContent> resp = LicenseV2Request(reqDelay);

                // result is replaced only after a reply arrives, so on failure the caller's
                // incoming result is left unchanged.
                result = new LockOperResult<LockLoginResultData>()
                {

                };
                // As in RegisterSoftV2, the outer code and message are copied without decryption,
                // and 0 is returned regardless of the code.
                result.Code = (LockOperResultCode)resp.Code;
                result.Message = (resp.Message);
                return 0;
            }
            catch (Exception ex)
            {
                // Code 9018 marks failures of the delay request.
                message = "请求许可服务异常[9018]:" + ex.Message;

            }
            return -1;
        }

        /// <summary>
        /// 增值功能验证 柜台
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int ValueAddedFunV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                // The function code comes in through sysGuid. The request sends "code\toperator"
                // in Data with an empty OperId, and no ProductId is set.
                string funcCode = sysGuid.Trim();//后台对接使用 地方系统增值功能编号
                string curOperId = operId.Trim();
               
                string reqData = funcCode + "\t" + curOperId;
                    
                LicenseRequest requCheck = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestCheckFunValueV2,
                    BranchNo = branchNo.Trim(),
                    OperId =  string.Empty,
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = (reqData),
                };
                // Function code "24" switches to a separate request id. Data then becomes
                // "branch\toperator", with the branch untrimmed.
                if (funcCode == "24")
                {//人脸核对需要单独处理
                    requCheck.RequId = LicenseRequestId.iRequestCheckFaceRecognitionV2;
                    requCheck.Data = branchNo + "\t" + curOperId;
                }
                // The flag is forwarded, but the reply is always verified and decrypted with the
                // fixed key, whatever its value.
                Response<DataContent> resp = LicenseV2Request(requCheck);
                if (SignatureTool.RSACheckContent(resp.Data.Content, resp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false) == true)
                {
                    resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    Response<string> response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                    // The inner Data is read as "time\tresult". The time is checked against the
                    // same 45-minute window as in LoginSoftV2.
                    string[] checkResult = response.Data.Split('\t');

                    //超时判断
                    DateTime serTime = DateTime.ParseExact(checkResult[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                    TimeSpan dvalue = DateTime.Now - serTime;
                    if (Math.Abs(dvalue.TotalMinutes) > 45)
                    {
                        throw new LicHelperException("服务返回的数据超时无效");
                    }

                    // Only an exact, lowercase "true" returns 0. Anything else returns -1 without
                    // touching message, so an empty message with -1 means "not enabled" rather
                    // than an error.
                    return (checkResult[1].Equals("true") ? 0 : -1);
                }
                else
                {
                    throw new LicHelperException("服务返回的数据验签失败");
                }
            }
            catch (Exception ex)
            {
                // Code 9019 marks errors, and the result parameter is never assigned in this
                // method.
                message = "请求许可服务异常[9019]:" + ex.Message;

            }
            return -1;
        }
        /// <summary>
        /// 增值功能验证（静态密钥时返回原始内容与签名） 柜台
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">动态键</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int AddedFunCheckV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // result.Code stays at Failure on every path; the outcome is carried by the return
            // value alone.
            result = new LockOperResult<LockLoginResultData>()
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData(),
            };
            try
            {
                // The request is built just as in ValueAddedFunV2, including the special case for
                // function code "24".
                string funcCode = sysGuid.Trim();//后台对接使用 地方系统增值功能编号
                string curOperId = operId.Trim();

                string reqData = funcCode + "\t" + curOperId;
                LicenseRequest requCheck = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestCheckFunValueV2,
                    BranchNo = branchNo.Trim(),
                    OperId = string.Empty,
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = (reqData),
                };
                if (funcCode == "24")
                {//人脸核对需要单独处理
                    requCheck.RequId = LicenseRequestId.iRequestCheckFaceRecognitionV2;
                    requCheck.Data = branchNo + "\t" + curOperId;
                }
                Response<DataContent> resp = LicenseV2Request(requCheck);
                // With flag 1, the encrypted Content and its Sign are handed back unverified, and
                // 0 is returned. The caller then has to check them itself.
                if (requCheck.Flag == 1)
                {
                    result.Data.Content = resp.Data.Content;
                    result.Data.Sign = resp.Data.Sign;
                    return 0;
                }
                // With flag 0, the reply is verified, decrypted and time-checked exactly as in
                // ValueAddedFunV2.
                if (SignatureTool.RSACheckContent(resp.Data.Content, resp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false) == true)
                {
                    resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    Response<string> response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                    string[] checkResult = response.Data.Split('\t');

                    //超时判断
                    DateTime serTime = DateTime.ParseExact(checkResult[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                    TimeSpan dvalue = DateTime.Now - serTime;
                    if (Math.Abs(dvalue.TotalMinutes) > 45)
                    {
                        throw new LicHelperException("服务返回的数据超时无效");
                    }
                    // Only an exact "true" in field 1 returns 0; any other value returns -1 with
                    // message untouched.
                    return (checkResult[1].Equals("true") ? 0 : -1);
                }
                else
                {
                    throw new LicHelperException("服务返回的数据验签失败");
                }
            }
            catch (Exception ex)
            {
                // Code 9020 marks errors, including failed signature checks and the timestamp skew
                // exception.
                message = "请求许可服务异常[9020]:" + ex.Message;

            }
            return -1;
        }


        /// <summary>
        /// 字符串加密（使用许可服务锁的AES密钥进行字符串加密,1024） 柜台
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">参数明文</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int LicenseEncryptString(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            #region  参数 
            //Content 参数明文
            result = new LockOperResult<LockLoginResultData>()
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData(),
            };
            #endregion

            try
            {
                // The plaintext to encrypt is passed in dynamicKey; null becomes an empty string.
                string src = dynamicKey ?? string.Empty;
                LicenseRequest reqData = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestEncryptStr2020,
                    BranchNo = (string.Empty),
                    OperId = string.Empty,
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = src.Trim(),
                };
                // The outer code is checked before decryption, and the decrypted inner response is
                // checked again after it. Both kinds of failure end in the rethrow below.
                Response<DataContent> resp = LicenseV2Request(reqData);
                if (resp.Code != 0)
                {
                    throw new System.ApplicationException(resp.Message);
                }
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                var json = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                if (json == null)
                {
                    throw new System.ApplicationException("服务返回数据异常");
                }
                // When the inner code is nonzero, the exception text comes from the outer
                // resp.Message, not from json.Message.
                if (json.Code != 0)
                {
                    throw new System.ApplicationException(resp.Message);
                }
                // Content receives the server's encrypted form of the input text.
                result.Data.Content = json.Data;
                result.Code = 0;
                return 0;
            }
            catch (Exception ex)
            {
                // Unlike most operations here, failure never returns -1 and leaves message unset.
                // Every error is rethrown as LicHelperException with code 9021, so callers must
                // catch it.
                throw new LicHelperException("请求许可服务异常[9021]:", ex);
            }
        }
        /// <summary>
        /// 字符串解密（使用许可服务锁的AES密钥进行字符串加密,1024） 柜台
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">参数密文</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int LicenseDecryptString(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            #region  参数 
            //Content 参数密文
            result = new LockOperResult<LockLoginResultData>()
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData(),
            };
            #endregion

            try
            {
                // The ciphertext to decrypt is passed in dynamicKey; null becomes an empty string
                // before trimming.
                string src = dynamicKey ?? string.Empty;
                LicenseRequest reqData = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestDecryptStr2020,
                    BranchNo = (string.Empty),
                    OperId = string.Empty,
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = (src.Trim()),
                };
                // The checks run in the same order as in LicenseEncryptString: outer code,
                // decryption, null reply, then inner code.
                Response<DataContent> resp = LicenseV2Request(reqData);
                if (resp.Code != 0)
                {
                    throw new System.ApplicationException(resp.Message);
                }
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                var json = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                if (json == null)
                {
                    throw new System.ApplicationException("服务返回数据异常");
                }
                if (json.Code != 0)
                {
                    throw new System.ApplicationException(resp.Message);
                }
                // Content receives the server's decrypted text.
                result.Data.Content = json.Data;
                result.Code = (LockOperResultCode)0;
                return 0;
            }
            catch (Exception ex)
            {
                // Errors are rethrown with code 9022 rather than reported through the return
                // value.
                throw new LicHelperException("请求许可服务异常[9022]:", ex);
            }
        }
        /// <summary>
        /// 字符串批量解密（使用许可服务锁的AES密钥进行字符串加密,1024） 柜台
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId">柜员编号</param>
        /// <param name="branchNo">操作机构</param>
        /// <param name="flag">标志（0-动态键，1-静态密钥）</param>
        /// <param name="tradeV">交易版本</param>
        /// <param name="dynamicKey">金额参数（多个"|"串接）/参数</param>
        /// <param name="result"></param>
        /// <returns>0 正常 -1 异常</returns>
        /// <param name="message"></param>
        private int LicenseBatchDecryptStr(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            #region  参数 
            //Code 金额参数（多个"|"串接）
            //Message 异常信息
            //Data 分别解密后的参数信息（多个"|"串接，与入参参数顺序一致性）
            result = new LockOperResult<LockLoginResultData>()
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData(),
            };
            #endregion
            try
            {
                // Unlike the single-value methods, there is no null guard here. A null dynamicKey
                // throws in Trim and leaves as a 9023 LicHelperException.
                string src = dynamicKey.Trim();
                LicenseRequest reqData = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestDecryptBatchAmt,
                    BranchNo = string.Empty,
                    OperId = string.Empty,
                    DbName = (LicenseHelperV2Common.DB_NAME),
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = (src),
                };
                // The whole "|"-joined string goes out in a single request; splitting and joining
                // are left to the service.
                Response<DataContent> resp = LicenseV2Request(reqData);
                if (resp.Code != 0)
                {
                    throw new System.ApplicationException(resp.Message);
                }
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                var json = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                if (json == null)
                {
                    throw new System.ApplicationException("许可服务返回数据异常");
                }
                if (json.Code != 0)
                {
                    throw new System.ApplicationException(resp.Message);
                }
                // Content receives the decrypted values exactly as the service returned them,
                // still joined.
                result.Data.Content = json.Data;
                result.Code = (LockOperResultCode)0;
                return 0;
            }
            catch (Exception ex)
            {
                // Code 9023 marks failures, always rethrown rather than returned.
                throw new LicHelperException("请求许可服务异常[9023]:", ex);
            }
        }
        private bool IsLicenseVersionLower(ref string message)
        {
            try
            {
                LockOperResult<LockLoginResultData> result = null;
                string curVersion = string.Empty;
                if (LicenseVersionSoftV2(Guid.NewGuid().ToString(), "1001", "0000", 0, "", "",
                    ref result, ref message) == 0)
                {
                    curVersion = result.Data.Content;
                }
                // A failed version request counts as "lower", so callers treat an unreachable
                // service the same as an outdated one.
                if (string.IsNullOrEmpty(curVersion))
                {
                    return true;
                }

                // A version string that Version cannot parse also counts as lower.
                var cv = new Version();
                if (!Version.TryParse(curVersion, out cv))
                {
                    return true;
                }
                // If MIN_V does not parse, TryParse leaves minv null. CompareTo then treats any
                // parsed version as greater and returns false.
                var minv = new Version();
                Version.TryParse(LicenseHelperV2Common.MIN_V, out minv);
                return (cv.CompareTo(minv) < 0);
            }
            catch (Exception ex)
            {
                // Code 9025 marks exceptions, and this path returns false, meaning "not lower".
                message = "请求许可服务异常[9025]:" + ex.Message; ;

            }
            return false;
        }
    
        /// <summary>
        /// Runs before every request, so all four connection fields are rebuilt each time, and a
        /// changed DB_HOST is picked up on the next call.
        /// </summary>
        private void LicenseInit()
        {
            // The endpoint is plain HTTP on DB_HOST, with a fixed port and path.
            _url = "http://" + EVMETOR.ESHOP5.Common.LicenseHelperV2Common.DB_HOST + ":15150/check/lsv2";
            _BS_AESKEY = @"<AES_KEY>";
            _BS_AESVOR = @"<AES_IV>";
            // The public key is rebuilt from scratch on each call, by appending four fixed
            // fragments in order with no separators.
            _pubKeyPem = new StringBuilder();
            _pubKeyPem.Append(@"MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDfQAa/oZekBwCjjUMtx8EP/Xrx");
            _pubKeyPem.Append(@"17EV5hfc4MooWa7v+TFGf12qhAJxA+CAZ9eHXXqpUSHdiveB2o+mBm3LI1sVPVBN");
            _pubKeyPem.Append(@"R7rXs5eBbtUwORg+c4mpLh6CsQ0c9c33I7kp+5g7PxbzbyrhWbyDn82WY4Uhc+8R");
            _pubKeyPem.Append(@"vj8ph7DJl7FJQz5MHQIDAQAB");
        }

        /// <summary>
        /// 请求许可服务
        /// </summary>
        /// <param name="dataReq"></param>
        /// <returns></returns>
        private Response<DataContent> LicenseV2Request(LicenseRequest dataReq)
        {
            // Every operation in this class sends its request through this method.
            try
            {
                // LicenseInit must run first: HttpPost reads _url and the AES fields, and callers
                // read _pubKeyPem after this returns.
                LicenseInit();
                string postStr = Newtonsoft.Json.JsonConvert.SerializeObject(dataReq);
                string writeStr = HttpPost(postStr);
                // The reply is deserialized as the outer envelope only. Verification and
                // decryption are left to each caller.
                Response<DataContent> resp = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<DataContent>>(writeStr);
                return resp;
            }
            catch (Exception ex)
            {
                // Any failure, including both failed post attempts, is wrapped with the request's
                // text so that callers can add their own code.
                throw new LicHelperException("请求许可服务异常", ex);
            }
        }


        /// <summary>
        /// 查询当前在线用户列表
        /// </summary>
        /// <param name="dataReq"></param>
        /// <returns></returns>
        private Response<string> ListOnline(LicenseRequest dataReq)
        {
            // No signature check is made here. Content is decrypted with the fixed key and parsed
            // as the inner response.
            Response<DataContent> resp = LicenseV2Request(dataReq);
            resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
            Response<string> response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
            // A nonzero code is thrown with the server message, so a returned response always has
            // Code 0.
            if (response.Code != 0)
            {
                throw new LicHelperException(response.Message);
            }
            return response;
        }
          /// <summary>
          /// 加密并发送请求到许可服务（失败时重试一次）
          /// </summary>
          ///<param name="dataReqJson"></param>
          ///<param name="signed"></param>
          /// <returns></returns>
        private string HttpPost(string dataReqJson, bool signed = false)
        {
            // With signed set, the JSON is sent as is; otherwise it is AES-encrypted with the
            // fixed key and vector, as GB2312.
            string src = string.Empty;
            if (signed)
            {
                src = dataReqJson;
            }
            else
            {
                src = SignatureTool.AESEncrypt(dataReqJson, "GB2312", _BS_AESKEY, _BS_AESVOR);
            }
            // The envelope carries Version "1.0.0" and the payload in Data.Content, and it is
            // serialized to JSON once, before any post.
            Request<Default> dataReq = new Request<Default>()
            {
                Version = "1.0.0",
                Data = new Default()
                {
                    Content = src,
                },
            };
            src = Newtonsoft.Json.JsonConvert.SerializeObject(dataReq);
            // The first attempt's exception is swallowed, and the identical body is posted once
            // more. A second failure propagates to LicenseV2Request.
            try
            {
                return LicenseHelperV2Common.Post(_url, src);
            }
            catch { }
            return LicenseHelperV2Common.Post(_url, src);
        }

    }
}
