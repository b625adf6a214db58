/*
 * Guards a fixed set of Web API actions by asking a remote license service, at most about every
 * two minutes per session, whether the current operator is still online, logging the operator back
 * in when not, and otherwise replacing the response with a JSON failure object. The private
 * helpers share one transport: LicenseV2Request reloads the endpoint and keys, AES-encrypts the
 * serialized request inside a versioned envelope, posts it and deserializes the reply. Most
 * callers then check an RSA signature over the encrypted content, AES-decrypt it, parse an inner
 * JSON response and split its Data string on tabs or CRLF. Replies that carry a timestamp are
 * rejected when it is more than 45 minutes away from the local clock. LoginSoftV2 also stores a
 * dynamic key in shared static state that OnlineRefreshSoftV2 later uses to decrypt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using EVMETOR.ESHOP5.Common;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using EVMETOR.ESHOP5.Entity;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace EVMETOR.ALBELIX.WebApi
{
    /// <summary>
    /// Instance fields are empty until LicenseInit runs, and every call to LicenseV2Request runs it
    /// again, so any helper that reads the keys after a request sees freshly set values.
    /// </summary>
    public class EvmetorAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// 请求许可版本服务地址
        /// </summary>
        private string _url = string.Empty;
        /// <summary>
        /// 请求许可AESKey
        /// </summary>
        private string _BS_AESKEY = string.Empty;
        /// <summary>
        /// 请求许可AESVOR
        /// </summary>
        private string _BS_AESVOR = string.Empty;
        /// <summary>
        /// 请求许可公钥
        /// </summary>
        private StringBuilder _pubKeyPem;

        #region 许可接口
        /// <summary>
        /// 登录许可
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId"></param>
        /// <param name="branchNo"></param>
        /// <param name="flag"></param>
        /// <param name="tradeV"></param>
        /// <param name="dynamicKey"></param>
        /// <param name="result"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private int LoginSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // The result is preset to Failure with empty content so that a caller reading it after
            // a -1 return never meets a null Data object.
            message = string.Empty;
            result = new LockOperResult<LockLoginResultData>
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData
                {
                    Content = string.Empty,
                    Sign = string.Empty
                }
            };
            try
            {
                // Data carries the database version framed by "[*]" markers when one is set, and
                // is empty otherwise; for example a Db_V of "5" is sent as "[*]5[*]".
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestLoginV2,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = sysGuid,
                    Data = (string.IsNullOrEmpty(LicenseHelperV2Common.Db_V) ? "" : "[*]" + LicenseHelperV2Common.Db_V + "[*]")
                };
                // The placeholders are out of order on purpose: {3} is the flag and {2} the
                // serialized request.
                Logger.LogNew(string.Format("LoginSoftV2  Begin  operId:{0} branchNo :{1} flag:{3}   para:{2}", operId, branchNo, JsonConvert.SerializeObject(dataReq), flag));
                var jsonRes = LicenseV2Request(dataReq);
                // With Flag 1 the still-encrypted content and its signature are handed back
                // unverified for the caller to check. This path returns early, so the dynamic-key
                // update at the end of the method is skipped.
                if (dataReq.Flag == 1)
                {
                    result.Code = (LockOperResultCode)jsonRes.Code;
                    result.Message = jsonRes.Message ?? string.Empty;
                    result.Version = jsonRes.Version;
                    // The cast assumes the deserialized Data is a Default; any other type throws
                    // InvalidCastException, which the catch below turns into -1.
                    result.Data.Content = ((Default)jsonRes.Data).Content;
                    result.Data.Sign = jsonRes.Data.Sign;
                    Logger.LogNew(string.Format("LoginSoftV2  POS End  operId:{0} branchNo :{1} flag:{3}   result:{2}", operId, branchNo, JsonConvert.SerializeObject(result), flag));
                    return 0;
                }
                // The signature covers the encrypted content, read as GB2312, with SHA1 and the
                // key assembled in LicenseInit, so tampered content is rejected before any
                // decryption.
                if (SignatureTool.RSACheckContent(((Default)jsonRes.Data).Content, jsonRes.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                {
                    // Login replies are decrypted with the fixed key, unlike online-refresh
                    // replies, which use the dynamic key this method hands out.
                    var content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    Logger.LogNew(string.Format("LoginSoftV2  End  operId:{0} branchNo :{1} flag:{3}   result2:{2}", operId, branchNo, content, flag));
                    var dataRes = JsonConvert.DeserializeObject<Response<string>>(content);
                    if (dataRes == null)
                    {
                        throw new LicHelperException("服务返回的信息异常！");
                    }
                    result.Code = (LockOperResultCode)dataRes.Code;
                    result.Message = dataRes.Message ?? string.Empty;
                    result.Version = dataRes.Version;
                    // Data is tab-separated: 0 timestamp, 1 branch, 2 operator, 3 product id, 4
                    // dynamic key, 5 lock state, 6 lock type, then lock number, serial number,
                    // system date, control id, registration count, branch registration count and
                    // customer at 7 through 13. Fewer than 14 fields throws
                    // IndexOutOfRangeException, which is reported as -1.
                    string[] resArray = dataRes.Data.Split('\t');
                    // The timestamp must match the pattern exactly; any other shape throws
                    // FormatException and ends in the catch.
                    DateTime dteMsg = DateTime.ParseExact(resArray[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
                    //判断是否超期无效，基于45分钟处理
                    TimeSpan timeSpan = DateTime.Now - dteMsg;
                    // Abs rejects stamps in the future as well as the past: a stamp of 10:00 read
                    // locally at 10:50 gives 50 minutes and is refused, while 10:40 gives 40 and
                    // passes.
                    if (Math.Abs(timeSpan.TotalMinutes) > 45) throw new LicHelperException("服务返回的数据超时无效");
                    int intProductId = 0;
                    string serverBranchNo = resArray[1];
                    string serverOperId = resArray[2];
                    // An unparsable product id stays 0, so the check below fails unless the
                    // configured ProductId is also 0.
                    int.TryParse(resArray[3], out intProductId);
                    // The server must echo back the same branch, operator and product that were
                    // sent; branch and operator are compared case-insensitively against the
                    // trimmed request values.
                    if (!serverBranchNo.Equals(dataReq.BranchNo.Trim(), StringComparison.CurrentCultureIgnoreCase)
                        || !serverOperId.Equals(dataReq.OperId.Trim(), StringComparison.CurrentCultureIgnoreCase)
                        || intProductId != dataReq.ProductId)
                    {
                        throw new LicHelperException("服务返回的登录数据异常");
                    }
                    result.Data.DynamicKey = resArray[4];
                    int lockState = 0;
                    int lockType = 0;
                    // Unparsable state or type values fall back to 0 before the enum casts.
                    int.TryParse(resArray[5], out lockState);
                    int.TryParse(resArray[6], out lockType);
                    result.Data.State = (LockState)lockState;
                    result.Data.Type = (LockType)lockType;
                    result.Data.LockNo = resArray[7];
                    result.Data.SerialNo = resArray[8];
                    result.Data.SysNewDate = resArray[9];
                    result.Data.ControlIdentification = resArray[10];
                    result.Data.RegNum = resArray[11];
                    result.Data.BranchRegNum = resArray[12];
                    result.Data.Customer = resArray[13];
                    Logger.LogNew(string.Format("LoginSoftV2  End  operId:{0} branchNo :{1} flag:{3}   result3:{2}", operId, branchNo, JsonConvert.SerializeObject(result), flag));
                }
                else
                {
                    throw new LicHelperException("服务返回的数据验签失败");
                }
                //动态密钥初始化或者动态密钥发生变更,为保证数据交互
                if (!string.IsNullOrEmpty(result.Data.DynamicKey))
                {
                    // The shared dynamic key is replaced and persisted through DbDynamicKey only
                    // when it changes, so repeated logins with the same key cause no write.
                    // OnlineRefreshSoftV2 falls back to this shared value when it is given no key.
                    var licDynamicKey = LicenseHelperV2Common.DynamicKey;
                    if (!licDynamicKey.Equals(result.Data.DynamicKey))
                    {
                        LicenseHelperV2Common.DynamicKey = result.Data.DynamicKey;
                        LicenseHelperV2Common.DbDynamicKey(result.Data.DynamicKey);
                    }
                }
              
            }
            catch (Exception err)
            {
                // Every failure, whether transport, signature, timestamp, identity or parsing,
                // becomes -1 with a 9010 prefix. Fields already written to result before the
                // failure are kept.
                message = "请求许可服务异常[9010]:" + err.Message;
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// 在线刷新许可
        /// </summary>
        /// <param name="operId"></param>
        /// <param name="branchNo"></param>
        /// <param name="flag"></param>
        /// <param name="tradeV"></param>
        /// <param name="dynamicKey"></param>
        /// <param name="result"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private int OnlineRefreshSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // IsOnline starts false, so any path that never reaches the identity check leaves the
            // operator reported as offline.
            result = new LockOperResult<LockLoginResultData>
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData
                {
                    IsOnline = false,
                    Content = string.Empty,
                    Sign = string.Empty
                }
            };
            try
            {
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestOnLineV2,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    Flag = flag,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    SysGuid = sysGuid,
                    Data = string.Empty
                };
                var jsonRes = LicenseV2Request(dataReq);
                // The signature is checked against the encrypted content before any attempt to
                // decrypt it.
                if (SignatureTool.RSACheckContent(((Default)jsonRes.Data).Content, jsonRes.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                {
                    string content = string.Empty;
                    Response<string> dataRes = null;
                    try
                    {
                        // With Flag 0 and no key supplied, the key last stored by LoginSoftV2 is
                        // used; with Flag 1 an empty key is passed through as given.
                        if (string.IsNullOrEmpty(dynamicKey) && dataReq.Flag == 0)
                        {
                            dynamicKey = LicenseHelperV2Common.DynamicKey;
                        }
                        // The dynamic key is paired with the fixed IV here. A wrong key either
                        // throws or yields text without the expected JSON markers, and both cases
                        // leave dataRes null.
                        content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", dynamicKey, _BS_AESVOR);
                        // Only text containing both "Code" and "Data" keys is deserialized. Any
                        // exception in this block is swallowed, so a bad key ends with result
                        // still at Failure while the method returns 0.
                        if (content.IndexOf("\"Code\"") >= 0 && content.IndexOf("\"Data\"") >= 0)
                        {
                            dataRes = JsonConvert.DeserializeObject<Response<string>>(content);
                        }
                    }
                    catch { }
                    if (dataRes != null)
                    {
                        result.Code = (LockOperResultCode)dataRes.Code;
                        result.Message = dataRes.Message ?? string.Empty;
                        result.Version = dataRes.Version;
                        // With Flag 1 the raw encrypted content and signature are passed back for
                        // the caller to verify.
                        if (dataReq.Flag == 1)
                        {
                            result.Data.Content = ((Default)jsonRes.Data).Content;
                            result.Data.Sign = jsonRes.Data.Sign;
                        }
                        else
                        {
                            // Data is tab-separated: 0 timestamp, 1 branch, 2 operator, 3 product
                            // id, 4 online flag.
                            string[] resArray = dataRes.Data.Split('\t');
                            DateTime dteMsg = DateTime.ParseExact(resArray[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
                            TimeSpan timeSpan = DateTime.Now - dteMsg;
                            // This throw is outside the inner try, so it reaches the outer catch
                            // and the method returns -1.
                            if (Math.Abs(timeSpan.TotalMinutes) > 45) throw new LicHelperException("服务返回的数据超时无效");
                            int intProductId = 0;
                            string serverBranchNo = resArray[1];
                            string serverOperId = resArray[2];
                            int.TryParse(resArray[3], out intProductId);
                            // The operator counts as online only when branch, operator and product
                            // all match and the flag is exactly "Y", compared case-sensitively.
                            result.Data.IsOnline = serverBranchNo.Equals(dataReq.BranchNo.Trim(), StringComparison.CurrentCultureIgnoreCase)
                                                    && serverOperId.Equals(dataReq.OperId.Trim(), StringComparison.CurrentCultureIgnoreCase)
                                                    && intProductId == dataReq.ProductId
                                                    && resArray[4].Equals("Y");
                        }
                    }
                }
                else
                {
                    throw new LicHelperException("服务返回的数据验签失败");
                }

            }
            catch (Exception err)
            {
                // Errors are reported with a 9011 prefix.
                message = "请求许可服务异常[9011]:" + err.Message;
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// 注销
        /// </summary>
        /// <param name="operId"></param>
        /// <param name="branchNo"></param>
        /// <param name="flag"></param>
        /// <param name="tradeV"></param>
        /// <param name="dynamicKey"></param>
        /// <param name="result"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private int LogoutSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // The result starts with default values, so after a failure its code and message are
            // unset.
            result = new LockOperResult<LockLoginResultData>();
            try
            {
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestLogout,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = sysGuid,
                    Data = string.Empty
                };
                // Logout replies are decrypted with the fixed key without any signature check.
                var jsonRes = LicenseV2Request(dataReq);
                ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                var rstRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
                // A nonzero inner code is raised with the server's message and reported as -1 with
                // a 9012 prefix, so result is filled only when the code is 0.
                if (rstRes.Code != 0)
                {
                    throw new LicHelperException(rstRes.Message);
                }
                result.Code = (LockOperResultCode)rstRes.Code;
                result.Message = rstRes.Message;
            }
            catch (Exception err)
            {
                message = "请求许可服务异常[9012]:" + err.Message;
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// 在线用户列表
        /// </summary>
        /// <param name="tradeV"></param>
        /// <param name="message"></param>
        /// <param name="queryBranchNo"></param>
        /// <param name="queryOperId"></param>
        /// <returns></returns>
        private List<OnlineUser> OnlineListSoftV2(string tradeV, ref string message, string queryBranchNo = "", string queryOperId = "")
        {
            // Errors never propagate from this method: it always returns a list, possibly empty or
            // partly filled, and explains any failure in message.
            List<OnlineUser> list = new List<OnlineUser>();
            try
            {
                // The request goes out under the fixed branch "0000" and operator "1001"; the
                // filter travels in Data as branch TAB operator, so two empty filters send a lone
                // tab.
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestPrint,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = "0000",
                    OperId = "1001",
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = queryBranchNo.Trim() + "\t" + queryOperId.Trim()
                };
                // ListOnline throws when the inner code is nonzero, so a reply that gets back here
                // carries code 0.
                var rstRes = ListOnline(dataReq);
                if (rstRes.Code == 0)
                {
                    // Rows are split on "\n" and fields on tabs. Only rows with at least 10 fields
                    // are used: 1 branch, 2 operator, 3 web flag, 4 POS flag, 5 web time, 6 POS
                    // time, 7 web id, 8 POS id, 9 flag for the kz_online column. Field 0 is not
                    // read.
                    string[] userArry = rstRes.Data.Split(new string[] { "\n" }, StringSplitOptions.None);
                    int rowIndex = 1;
                    foreach (var item in userArry)
                    {
                        string[] userItemArry = item.Split(new string[] { "\t" }, StringSplitOptions.None);
                        if (userItemArry.Length > 9)
                        {
                            // Times and ids come from the web fields when the web flag is "1" and
                            // from the POS fields otherwise; offline columns show "---".
                            var webOnline = new OnlineUser
                            {
                                row_number = "" + rowIndex,
                                branch_no = userItemArry[1],
                                oper_id = userItemArry[2],
                                web_online = userItemArry[3] == "1" ? "是" : "---",
                                pos_online = userItemArry[4] == "1" ? "是" : "---",
                                web_time = userItemArry[3] == "1" ? userItemArry[5] : "---",
                                pos_time = userItemArry[4] == "1" ? userItemArry[6] : "---",
                                guid = userItemArry[3] == "1" ? userItemArry[7] : userItemArry[8],
                                kz_online = userItemArry[9] == "1" ? "是" : "---"
                            };
                            // An operator online on both web and POS is split into two rows. With
                            // rowIndex 1, the web row is numbered "1", the POS row gets "2" and is
                            // added first, then rowIndex becomes 3 for the next user, so that pair
                            // lists as 2 then 1.
                            if (userItemArry[3] == "1" && userItemArry[4] == "1")
                            {
                                webOnline.pos_online = "---";
                                webOnline.pos_time = "---";
                                webOnline.kz_online = "---";
                                list.Add(new OnlineUser
                                {
                                    row_number = "" + (++rowIndex),
                                    branch_no = userItemArry[1],
                                    oper_id = userItemArry[2],
                                    web_online = "---",
                                    pos_online = userItemArry[4] == "1" ? "是" : "否",
                                    web_time = "---",
                                    pos_time = userItemArry[6],
                                    guid = userItemArry[8],
                                    kz_online = userItemArry[9] == "1" ? "是" : "否"
                                });
                            }
                            rowIndex++;
                            list.Add(webOnline);
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(rstRes.Message))
                    {
                        message = rstRes.Message;
                    }
                    else
                    {
                        message = "查询失败！";
                    }
                }
            }
            catch (Exception err)
            {
                // The message gets a 9013 prefix, and rows collected before the failure are still
                // returned.
                message = "请求许可服务异常[9013]:" + err.Message;
            }
            return list;
        }
        /// <summary>
        /// 锁信息及使用单位
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId"></param>
        /// <param name="branchNo"></param>
        /// <param name="flag"></param>
        /// <param name="tradeV"></param>
        /// <param name="dynamicKey"></param>
        /// <param name="result"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private int GrantInfoSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockGrantResultData> result, ref string message)
        {
            try
            {
                Logger.LogNew(string.Format("GrantInfoSoftV2  Begin  operId:{0} branchNo :{1}  ", operId, branchNo));
                // The result is created inside the try, so a caller gets a fresh Failure result
                // unless the method fails before it is built.
                result = new LockOperResult<LockGrantResultData>
                {
                    Code = LockOperResultCode.Failure,
                    Data = new LockGrantResultData(),
                    Message = string.Empty
                };
                // Grant info is always requested with Flag 0 and an empty SysGuid, whatever the
                // caller passed.
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestGrantInfoV2,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = ""
                };
                var jsonRes = LicenseV2Request(dataReq);
                // Signature check first, then the content is decrypted in place with the fixed
                // key.
                if (SignatureTool.RSACheckContent(((Default)jsonRes.Data).Content, jsonRes.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                {
                    ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    Logger.LogNew(string.Format("GrantInfoSoftV2  End  operId:{0} branchNo :{1}  \r\n result: {2}", operId, branchNo, ((Default)jsonRes.Data).Content));
                    // A null inner response causes a NullReferenceException, which is reported
                    // through the catch.
                    var rstRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
                    result.Code = (LockOperResultCode)rstRes.Code;
                    result.Message = rstRes.Message;
                    // Data is split into CRLF lines: 0 lock number, 1 serial, 2 state text, 3
                    // client count, 4 customer, 5 area, 6 registration date, 7 purchase date, 8
                    // agent, 9 branch count, 10 demo text. With fewer than 11 lines Data keeps its
                    // defaults, yet the method still returns 0.
                    String[] reads = System.Text.RegularExpressions.Regex.Split(rstRes.Data, "\r\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (reads.Length >= 11)
                    {
                        int icline = 0, ibline = 0;
                        int.TryParse(reads[3], out icline);
                        int.TryParse(reads[9], out ibline);

                        result.Data.LockNo = reads[0];
                        result.Data.SerialNo = reads[1];
                        // Only the exact registered text maps to Register; any other state text,
                        // including an empty one, maps to Unregister.
                        result.Data.State = reads[2].Equals("注册") ? LockState.Register : LockState.Unregister;
                        result.Data.ClientNumber = icline;
                        result.Data.Customer = reads[4];
                        result.Data.Area = reads[5];
                        result.Data.RegisterDate = reads[6];
                        result.Data.PurchaseDate = reads[7];
                        result.Data.Agent = reads[8];
                        result.Data.BranchNumber = ibline;
                        // IsDemo is true only when the text matches the demo label exactly.
                        result.Data.IsDemo = reads[10].Equals("演示锁");
                    }
                }
                else
                {
                    throw new LicHelperException("服务返回的数据验签失败");
                }
                return 0;
            }
            catch (Exception err)
            {
                message = "请求许可服务异常[9014]:" + err.Message;
                Logger.LogNew(string.Format("GrantInfoSoftV2  Error  operId:{0} branchNo :{1}  \r\n err: {2}", operId, branchNo, err.ToString()));
            }
            // Reached only through the catch; a successful path has already returned 0.
            return -1;
        }
        /// <summary>
        /// 强制注销用户
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="outOperId"></param>
        /// <param name="outBranchNo"></param>
        /// <param name="outFlag"></param>
        /// <param name="tradeV"></param>
        /// <param name="dynamicKey"></param>
        /// <param name="result"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool ForceOutSoftV2(string sysGuid, string outOperId, string outBranchNo, int outFlag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                // The request goes out under the fixed branch and operator, and the operator to be
                // logged out travels in Data as branch TAB operator TAB flag, for example
                // "001\t1002\t1".
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestForciblyOut,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = "0000",
                    OperId = "1001",
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = outBranchNo.Trim() + "\t" + outOperId.Trim() + "\t" + outFlag.ToString()
                };
                // The reply is decrypted with the fixed key and used without any signature check.
                var jsonRes = LicenseV2Request(dataReq);
                ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                var rstRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
                if (rstRes.Code != 0)
                {
                    throw new LicHelperException(rstRes.Message);
                }
                // Returns true only when the inner code is 0; any other code or error yields false
                // with a 9015 message.
                return true;
            }
            catch (Exception err)
            {
                message = "请求许可服务异常[9015]:" + err.Message;
            }
            return false;
        }

        /// <summary>
        /// 许可函数：获取许可库当前版本
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId"></param>
        /// <param name="branchNo"></param>
        /// <param name="flag"></param>
        /// <param name="tradeV"></param>
        /// <param name="dynamicKey"></param>
        /// <param name="result"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private int LicenseVersionSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                // The result is filled on every path that gets a reply from the service, so only a
                // transport failure returns -1.
                result = new LockOperResult<LockLoginResultData>
                {
                    Code = LockOperResultCode.Failure,
                    Data = new LockLoginResultData(),
                    Message = string.Empty
                };
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestVersion,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo,
                    OperId = operId,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = string.Empty
                };
                var jsonRes = LicenseV2Request(dataReq);
                string version = "1.0.0.0";
                try
                {
                    ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    var dataRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
                    if (!string.IsNullOrEmpty(dataRes.Data.Trim()))
                    {
                        version = dataRes.Data.Trim();
                    }
                }
                catch { }
                // Success here only means the service replied; a fallback version is reported the
                // same way as a real one.
                result.Code = LockOperResultCode.Success;
                result.Message = string.Empty;
                result.Data.Content = version;
                return 0;
            }
            catch (Exception err)
            {
                message = "请求许可服务异常[9016]:" + err.Message;
            }
            return -1;
        }
        /// <summary>
        /// 许可证注册
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId"></param>
        /// <param name="branchNo"></param>
        /// <param name="flag"></param>
        /// <param name="tradeV"></param>
        /// <param name="dynamicKey"></param>
        /// <returns></returns>
        private int RegisterSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // The caller's result is replaced up front, so after a failure it holds default
            // values.
            result = new LockOperResult<LockLoginResultData>();
            try
            {
                string operGuid = sysGuid;
                // Registration goes out under the fixed identity with Data of "1", CRLF, then the
                // trimmed id. The outer envelope's code and message are copied straight into the
                // result, with no decryption or signature check.
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestRegistered,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = "0000",
                    OperId = "1001",
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = "1" + "\r\n" + operGuid.Trim()
                };
                var jsonRes = LicenseV2Request(dataReq);
                result.Code = (LockOperResultCode)jsonRes.Code;
                result.Message = jsonRes.Message;
                return 0;
            }
            catch (Exception err)
            {
                // The id is trimmed without a null guard, so a null sysGuid ends here with a 9017
                // message.
                message = "请求许可服务异常[9017]:" + err.Message;
            }
            return -1;
        }
        /// <summary>
        /// 驻锁延时
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId"></param>
        /// <param name="branchNo"></param>
        /// <param name="flag"></param>
        /// <param name="tradeV"></param>
        /// <param name="dynamicKey"></param>
        /// <returns></returns>
        private int DelaySoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // The outer envelope's code and message are used as they arrive, with no signature
            // check or decryption.
            try
            {
                string operGuid = sysGuid;
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestDelay,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo,
                    OperId = operId,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = operGuid.Trim()
                };
                var jsonRes = LicenseV2Request(dataReq);
                // The result is replaced only after the request succeeds, so on failure the
                // caller's result is left untouched.
                result = new LockOperResult<LockLoginResultData>();
                result.Code = (LockOperResultCode)jsonRes.Code;
                result.Message = jsonRes.Message;
                return 0;
            }
            catch (Exception err)
            {
                message = "请求许可服务异常[9018]:" + err.Message;
            }
            return -1;
        }
        /// <summary>
        /// 增值功能
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="branchNo"></param>
        /// <param name="operId"></param>
        /// <param name="flag"></param>
        /// <returns></returns>
        private int ValueAddedFunV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                // The function id comes in through sysGuid and is trimmed; the request is then
                // sent as the function id TAB the operator, with OperId left empty.
                string operGuid = sysGuid.Trim();
                string _operId = operId.Trim();
                string _data = operGuid + "\t" + _operId;
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestCheckFunValueV2,
                    BranchNo = branchNo.Trim(),
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = _data
                };
                // The id "24" switches to the face-recognition request, whose Data is the
                // untrimmed branch TAB the trimmed operator.
                if (operGuid == "24")
                {
                    dataReq.RequId = LicenseRequestId.iRequestCheckFaceRecognitionV2;
                    dataReq.Data = branchNo + "\t" + _operId;
                }
                var jsonRes = LicenseV2Request(dataReq);
                if (SignatureTool.RSACheckContent(((Default)jsonRes.Data).Content, jsonRes.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                {
                    ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    var dataRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
                    // Data is tab-separated: 0 timestamp, 1 enabled flag.
                    string[] resArray = dataRes.Data.Split('\t');
                    DateTime dteMsg = DateTime.ParseExact(resArray[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
                    TimeSpan timeSpan = DateTime.Now - dteMsg;
                    if (Math.Abs(timeSpan.TotalMinutes) > 45) throw new LicHelperException("服务返回的数据超时无效");
                    // 0 means enabled only for the exact text "true"; -1 covers both "disabled"
                    // and every error, and only message tells them apart.
                    return resArray[1].Equals("true") ? 0 : -1;
                }
                throw new LicHelperException("服务返回的数据验签失败");
            }
            catch (Exception err)
            {
                message = "请求许可服务异常[9019]:" + err.Message;
            }
            return -1;
        }
        /// <summary>
        /// 增值功能状态校验（带人脸函数）
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId"></param>
        /// <param name="branchNo"></param>
        /// <param name="flag"></param>
        /// <param name="tradeV"></param>
        /// <param name="result"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private int AddedFunCheckV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            // The same check as ValueAddedFunV2, except that Flag 1 returns the raw signed content
            // in result instead of a verdict.
            result = new LockOperResult<LockLoginResultData>
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData()
            };
            try
            {
                string operGuid = sysGuid.Trim();
                string _operId = operId.Trim();
                string _data = operGuid + "\t" + _operId;
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestCheckFunValueV2,
                    BranchNo = branchNo.Trim(),
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = _data
                };
                if (operGuid == "24")
                {
                    dataReq.RequId = LicenseRequestId.iRequestCheckFaceRecognitionV2;
                    dataReq.Data = branchNo + "\t" + _operId;
                }
                var jsonRes = LicenseV2Request(dataReq);
                // With Flag 1 the encrypted content and its signature are returned unverified and
                // undecrypted, and the return value 0 says nothing about whether the function is
                // enabled.
                if (dataReq.Flag == 1)
                {
                    result.Data.Content = ((Default)jsonRes.Data).Content;
                    result.Data.Sign = jsonRes.Data.Sign;
                    return 0;
                }
                if (SignatureTool.RSACheckContent(((Default)jsonRes.Data).Content, jsonRes.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                {
                    ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    var dataRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
                    string[] resArray = dataRes.Data.Split('\t');
                    DateTime dteMsg = DateTime.ParseExact(resArray[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
                    TimeSpan timeSpan = DateTime.Now - dteMsg;
                    if (Math.Abs(timeSpan.TotalMinutes) > 45) throw new LicHelperException("服务返回的数据超时无效");
                    // Returns 0 only when the timestamp is fresh and field 1 is exactly "true".
                    return resArray[1].Equals("true") ? 0 : -1;
                }
                throw new LicHelperException("服务返回的数据验签失败");
            }
            catch (Exception err)
            {
                message = "请求许可服务异常[9020]:" + err.Message;
            }
            return -1;
        }

        /// <summary>
        /// 许可字符串加密 2020
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private int LicenseEncryptString(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            result = new LockOperResult<LockLoginResultData>
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData()
            };
            try
            {
                // The text to encrypt comes in through the dynamicKey parameter; null becomes an
                // empty string before trimming.
                string _data = dynamicKey ?? string.Empty;
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestEncryptStr2020,
                    BranchNo = string.Empty,
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = _data.Trim()
                };
                var jsonRes = LicenseV2Request(dataReq);
                // A nonzero outer code is raised before any attempt to decrypt.
                if (jsonRes.Code != 0)
                {
                    throw new ApplicationException(jsonRes.Message);
                }
                ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                var dataRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
                // Both a null inner response and a nonzero inner code fail, so Success is set only
                // after both checks pass.
                if (dataRes == null)
                {
                    throw new ApplicationException("服务返回数据异常");
                }
                if (dataRes.Code != 0)
                {
                    throw new ApplicationException(jsonRes.Message);
                }
                result.Data.Content = dataRes.Data;
                result.Code = LockOperResultCode.Success;
                return 0;
            }
            catch (Exception err)
            {
                // Unlike the helpers above, failures are rethrown as LicHelperException with a
                // 9021 prefix and the original exception inside, so callers must catch instead of
                // testing for -1.
                throw new LicHelperException("请求许可服务异常[9021]:", err);
            }
        }
        /// <summary>
        /// 许可字符串解密 2020
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private int LicenseDecryptString(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            result = new LockOperResult<LockLoginResultData>
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData()
            };
            try
            {
                // The text to decrypt comes in through the dynamicKey parameter; null becomes an
                // empty string.
                string _data = dynamicKey ?? string.Empty;
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestDecryptStr2020,
                    BranchNo = string.Empty,
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = _data.Trim()
                };
                var jsonRes = LicenseV2Request(dataReq);
                if (jsonRes.Code != 0)
                {
                    throw new ApplicationException(jsonRes.Message);
                }
                ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                var dataRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
                if (dataRes == null)
                {
                    throw new ApplicationException("服务返回数据异常");
                }
                if (dataRes.Code != 0)
                {
                    throw new ApplicationException(jsonRes.Message);
                }
                result.Data.Content = dataRes.Data;
                result.Code = LockOperResultCode.Success;
                return 0;
            }
            catch (Exception err)
            {
                // Failures are rethrown wrapped with a 9022 prefix instead of being returned as
                // -1.
                throw new LicHelperException("请求许可服务异常[9022]:", err);
            }
        }
        /// <summary>
        /// 许可解密批量数据 2020
        /// </summary>
        /// <param name="sysGuid"></param>
        /// <param name="operId"></param>
        /// <param name="branchNo"></param>
        /// <param name="flag"></param>
        /// <param name="tradeV"></param>
        /// <param name="dynamicKey"></param>
        /// <param name="result"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private int LicenseBatchDecryptStr(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            result = new LockOperResult<LockLoginResultData>
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData()
            };
            try
            {
                // The batch text comes in through dynamicKey and is trimmed without a null guard,
                // so null input surfaces as a wrapped NullReferenceException.
                string _data = dynamicKey.Trim();
                LicenseRequest dataReq = new LicenseRequest()
                {
                    RequId = LicenseRequestId.iRequestDecryptBatchAmt,
                    BranchNo = string.Empty,
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = _data
                };
                var jsonRes = LicenseV2Request(dataReq);
                if (jsonRes.Code != 0)
                {
                    throw new ApplicationException(jsonRes.Message);
                }
                ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                var dataRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
                if (dataRes == null)
                {
                    throw new ApplicationException("许可服务返回数据异常");
                }
                if (dataRes.Code != 0)
                {
                    throw new ApplicationException(jsonRes.Message);
                }
                result.Data.Content = dataRes.Data;
                result.Code = LockOperResultCode.Success;
                return 0;
            }
            catch (Exception err)
            {
                // Failures are rethrown wrapped with a 9023 prefix.
                throw new LicHelperException("请求许可服务异常[9023]:", err);
            }
        }
        /// <summary>
        /// 检测许可版本是否小于最低许可要求版本
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsLicenseVersionLower(ref string message)
        {
            try
            {
                LockOperResult<LockLoginResultData> result = null;
                string v = string.Empty;
                int rst = LicenseVersionSoftV2(Guid.NewGuid().ToString(), "1001", "0000", 0, "", "", ref result, ref message);
                if (rst == 0)
                {
                    v = result.Data.Content;
                }
                // A missing or unparsable version counts as lower, so the version check fails
                // closed.
                if (string.IsNullOrEmpty(v))
                {
                    return true;
                }
                Version curVersion = new Version();
                if (!Version.TryParse(v, out curVersion))
                {
                    return true;
                }
                Version minVersion = new Version();
                // If MIN_V cannot be parsed, minVersion becomes null, and Version.CompareTo(null)
                // returns 1, so any parsed version then counts as not lower.
                Version.TryParse(LicenseHelperV2Common.MIN_V, out minVersion);
                return curVersion.CompareTo(minVersion) < 0;
            }
            catch (Exception err)
            {
                message = "请求许可服务异常[9025]:" + err.Message;
            }
            // Reached only through the catch, where an exception counts as not lower.
            return false;
        }
        #endregion

        #region 基础函数
        /// <summary>
        /// Rebuilds the endpoint and key material on every call, so a change to DB_HOST takes
        /// effect on the next request.
        /// </summary>
        private void LicenseInit()
        {
            // The service URL is plain HTTP on port 15150 of the configured host.
            _url = "http://" + LicenseHelperV2Common.DB_HOST + ":15150/check/lsv2";
            _BS_AESKEY = "AES_KEY_PLACEHOLDER";
            _BS_AESVOR = "AES_IV_PLACEHOLDER";
            // The public key text is built from four chunks and is passed as a string to every
            // RSACheckContent call.
            _pubKeyPem = new StringBuilder();
            _pubKeyPem.Append("MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDfQAa/oZekBwCjjUMtx8EP/Xrx");
            _pubKeyPem.Append("17EV5hfc4MooWa7v+TFGf12qhAJxA+CAZ9eHXXqpUSHdiveB2o+mBm3LI1sVPVBN");
            _pubKeyPem.Append("R7rXs5eBbtUwORg+c4mpLh6CsQ0c9c33I7kp+5g7PxbzbyrhWbyDn82WY4Uhc+8R");
            _pubKeyPem.Append("vj8ph7DJl7FJQz5MHQIDAQAB");
        }
        /// <summary>
        /// 请求许可服务
        /// </summary>
        /// <param name="dataReq"></param>
        /// <returns></returns>
        private Response<DataContent> LicenseV2Request(LicenseRequest dataReq)
        {
            try
            {
                // LicenseInit must run before HttpPost, because HttpPost reads the URL and AES key
                // fields it sets.
                LicenseInit();
                string dataReqJson = JsonConvert.SerializeObject((dataReq));
                string rawHttp = HttpPost(dataReqJson);
               
                var dataRes = JsonConvert.DeserializeObject<Response<DataContent>>(rawHttp);      
                return dataRes;
            }
            catch (Exception ex)
            {
                // Every failure, whether serialization, HTTP or deserialization, is wrapped in
                // LicHelperException with the cause attached.
                throw new LicHelperException("请求许可服务异常", ex);
            }
        }
        /// <summary>
        /// 列出在线用户列表
        /// </summary>
        /// <param name="dataReq"></param>
        /// <returns></returns>
        private Response<string> ListOnline(LicenseRequest dataReq)
        {
            // The online list is decrypted with the fixed key without any signature check, and a
            // nonzero inner code is raised with the server's message.
            var jsonRes = LicenseV2Request(dataReq);
            ((Default)jsonRes.Data).Content = SignatureTool.AESDecrypt(((Default)jsonRes.Data).Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
            var rstRes = JsonConvert.DeserializeObject<Response<string>>(((Default)jsonRes.Data).Content);
            if (rstRes.Code != 0)
            {
                throw new LicHelperException(rstRes.Message);
            }
            return rstRes;
        }

        /// <summary>
        /// 发送POST请求
        /// </summary>
        /// <param name="dataReqJson"></param>
        /// <param name="signed"></param>
        /// <returns></returns>
        private string HttpPost(string dataReqJson, bool signed = false )
        {
            // With signed true the payload is sent as given; by default it is AES-encrypted with
            // the fixed key and IV first.
            string content = string.Empty;
            if (signed)
            {
                content = dataReqJson;
            }
            else
            {
                content = SignatureTool.AESEncrypt(dataReqJson, "GB2312", _BS_AESKEY, _BS_AESVOR);
            }
            // Either way the payload travels as the Content of a Request envelope whose version is
            // always "1.0.0".
            var dataReq = new Request<Default>
            {
                Version = "1.0.0",
                Data = new Default
                {
                    Content = content
                }
            };
            content = JsonConvert.SerializeObject(dataReq);
            // A failed first post is silently retried once; if the second post also fails, its
            // exception reaches the caller.
            try
            {
                return LicenseHelperV2Common.Post(_url, content);
            }
            catch { }
            return LicenseHelperV2Common.Post(_url, content);
        }
        #endregion

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            // bl records whether the request may proceed, and lsGvar, sent back as isLoseGvar,
            // stays true only when the global operator context is missing.
            string message = "";
            bool bl = true;
            bool lsGvar = true;
            // Only these action names go through the license check; every other action skips it
            // and is never rejected by this filter.
            if (actionContext.ControllerContext.RouteData.Values["action"].ToString() == "QueryOrders" || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "QueryDetails"
                || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "SaveSheet" || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "ApproveSheet"
                || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "ScanInsert" || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "DeleteSheet"
                || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "StopSheet" || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "ExportItemNo"
                || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "ExportDetail" || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "ExportSheet"
                || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "PosPrint" || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "LoadPrintTemplates"
                || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "Query" || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "Export"
                || actionContext.ControllerContext.RouteData.Values["action"].ToString() == "QueryPrintData")
            {
                // With no global operator context the request is rejected at once, with an empty
                // message and isLoseGvar true.
                if (GlobalContext.Gvar == null)
                {
                    bl = false;
                }
                else
                {
                    lsGvar = false;
                    // The first protected request in a session only stamps the time, so the first
                    // online check waits until the interval has passed.
                    if (HttpContext.Current.Session != null
                        && HttpContext.Current.Session["doOnlineTime"] == null)
                    {
                        HttpContext.Current.Session["doOnlineTime"] = DateTime.Now;
                    }
                    // Without a session the time is taken as now, which gives 0 minutes, so no
                    // online check ever runs.
                    DateTime time = HttpContext.Current.Session != null ? Convert.ToDateTime(HttpContext.Current.Session["doOnlineTime"]) : DateTime.Now;
                    // The cast drops the fraction, so a check needs at least two whole minutes: a
                    // stamp at 10:00:00 read at 10:01:59 gives 1 and skips, while 10:02:00 gives 2
                    // and checks.
                    var num = (int)(DateTime.Now - time).TotalMinutes;
                    if (num > 1)
                    {
                        LockOperResult<LockLoginResultData> result = null;
                        // Flag 0 makes OnlineRefreshSoftV2 decrypt and judge the reply itself,
                        // using the stored dynamic key.
                        var onlineResult = OnlineRefreshSoftV2(GlobalContext.Gvar.OperGuid, GlobalContext.Gvar.OperId, GlobalContext.Gvar.LoginBranchNo, 0, GlobalContext.Gvar.TradeVersion, GlobalContext.Gvar.DynamicKey, ref result, ref message);
                        if (onlineResult == 0)
                        {
                            // A non-success code from the service rejects the request with the
                            // service's own message.
                            if (result.Code != LockOperResultCode.Success)
                            {
                                message = result.Message;
                                bl = false;
                            }
                            else if (result.Data == null || !result.Data.IsOnline)
                            {
                                // A reply saying the operator is not online triggers a re-login.
                                // If that login fails or returns non-success, the session is
                                // abandoned and the request rejected.
                                var lockReset = false;
                                LockOperResult<LockLoginResultData> lockSoftResult = null;
                                onlineResult = LoginSoftV2(GlobalContext.Gvar.OperGuid, GlobalContext.Gvar.OperId, GlobalContext.Gvar.LoginBranchNo, 0, string.Empty, GlobalContext.Gvar.TradeVersion, ref lockSoftResult, ref message);
                                if (onlineResult != 0)
                                {
                                    lockReset = true;
                                }
                                else if (lockSoftResult.Code != LockOperResultCode.Success)
                                {
                                    message = lockSoftResult.Message;
                                    lockReset = true;
                                }
                                if (lockReset)
                                {
                                    HttpContext.Current.Session.Abandon();
                                    bl = false;
                                }
                            }
                        }
                        else
                        {
                            // A transport, signature or timestamp failure during the refresh
                            // rejects the request with its 9011 message.
                            bl = false;
                        }
                        // The stamp is reset after every check, passed or failed, so the next
                        // check waits at least two more minutes.
                        if (HttpContext.Current.Session != null) HttpContext.Current.Session["doOnlineTime"] = DateTime.Now;
                    }
                }
            }
            IsAuthorized(actionContext);
            // Setting Response stops the action from running. The replacement body carries
            // lockFailed, the message and isLoseGvar, and is sent with the default 200 status, so
            // clients must read lockFailed rather than the status code.
            if (!bl)
            {
                var resp = actionContext.ControllerContext.Request.CreateResponse();
                var respObj = new JObject();
                respObj.Add(new JProperty("lockFailed", true));
                respObj.Add(new JProperty("message", message));
                respObj.Add(new JProperty("isLoseGvar", lsGvar));
                // The body is the JSON text in UTF-8 with media type "text/json".
                resp.Content = new StringContent(respObj.ToString(), Encoding.UTF8, "text/json");
                actionContext.Response = resp;
            }
        }
    }
}
