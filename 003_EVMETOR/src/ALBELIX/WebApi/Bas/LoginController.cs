/*
 * Acts as a client for a remote licensing service, covering operator login, online refresh,
 * logout, online listing, grant info, forced logout, version, registration, extension, feature
 * checks and string encryption. Each operation builds a LicenseRequest and passes it to
 * LicenseV2Request, which calls LicenseInit to reset the endpoint, AES key, IV and RSA public key
 * fields, then sends the request through HttpPost. Replies come back as Response<DataContent>
 * holding AES-encrypted content. Most operations check an RSA/SHA1 signature over that content,
 * decrypt it, and read an inner JSON Response<string> whose Data is tab- or CRLF-separated text.
 * Most methods return 0 or -1 and put failure text in the ref message, tagged with a bracketed
 * code from 9010 to 9025; the three encrypt/decrypt methods throw instead. A successful login
 * stores the returned dynamic key in LicenseHelperV2Common, and online refresh later uses that
 * key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;
using EVMETOR.ESHOP5.Common;

namespace EVMETOR.ALBELIX.WebApi.Bas
{
    public class LoginController
    {
        /// <summary>
        /// Logs an operator in. Flag 1 hands the encrypted content and signature back to the caller
        /// unopened. Otherwise the reply is verified, decrypted and split into 14 tab-separated
        /// fields; these fill result.Data and may replace the stored dynamic key. Returns 0 on
        /// success. Any exception, including a reply with fewer than 14 fields
        /// (IndexOutOfRangeException), gives -1 and sets message.
        /// </summary>
        private int LoginSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            message = string.Empty;
            // Preset to Failure with empty strings, so an exception before the service answers
            // leaves the caller with a Failure result rather than null.
            result = new LockOperResult<LockLoginResultData>
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData
                {
                    Content = string.Empty,
                    Sign = string.Empty,
                }
            };
            try
            {
                // Data stays empty unless LicenseHelperV2Common.Db_V is set; if it is, the value
                // is sent between "[*]" markers.
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestLoginV2,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = sysGuid,
                    Data = string.IsNullOrEmpty(LicenseHelperV2Common.Db_V) ? "" : "[*]" + LicenseHelperV2Common.Db_V + "[*]"
                };
                Logger.LogNew(string.Format("LoginSoftV2  Begin  operId:{0} branchNo :{1} flag:{3}   para:{2}", operId, branchNo, Newtonsoft.Json.JsonConvert.SerializeObject(dataReq), flag));

                Response<DataContent> resp = LicenseV2Request(dataReq);
                // On the Flag 1 path the outer code, message, version and the still-encrypted
                // Content/Sign are copied as-is. The signature check, time check and dynamic-key
                // update below are skipped.
                if (dataReq.Flag == 1)
                {
                    result.Code = (LockOperResultCode)resp.Code;
                    result.Message = resp.Message ?? string.Empty;
                    result.Version = resp.Version;
                    result.Data.Content = resp.Data.Content;
                    result.Data.Sign = resp.Data.Sign;
                    Logger.LogNew(string.Format("LoginSoftV2  POS End  operId:{0} branchNo :{1} flag:{3}   result:{2}", operId, branchNo, Newtonsoft.Json.JsonConvert.SerializeObject(result), flag));
                    return 0;
                }
                // The signature is checked over the encrypted Content with the fixed public key,
                // using GB2312 text and SHA1. Only after it passes is Content AES-decrypted with
                // the fixed key and IV.
                if (SignatureTool.RSACheckContent(resp.Data.Content, resp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                {
                    string decContent = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    Logger.LogNew(string.Format("LoginSoftV2  End  operId:{0} branchNo :{1} flag:{3}   result2:{2}", operId, branchNo, decContent, flag));
                    var resp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(decContent);
                    if (resp2 == null)
                        throw new LicHelperException("服务返回的信息异常！");
                    result.Code = (LockOperResultCode)resp2.Code;
                    result.Message = resp2.Message ?? string.Empty;
                    result.Version = resp2.Version;
                    // Field layout: 0 server time, 1 branch, 2 operator, 3 product id, 4 dynamic
                    // key, 5 lock state, 6 lock type, 7 lock number, 8 serial, 9 system date, 10
                    // control identification, 11 registration count, 12 branch registration count,
                    // 13 customer.
                    var ss = resp2.Data.Split('\t');
                    var gltime = DateTime.ParseExact(ss[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                    var ts = DateTime.Now - gltime;
                    // The reply is rejected if its timestamp is more than 45 minutes from local
                    // time in either direction. Example: stamped 10:00 and checked at 10:50 gives
                    // 50 minutes, so it throws. Checked at 9:20, it gives -40, whose absolute
                    // value is 40, so it passes.
                    if (Math.Abs(ts.TotalMinutes) > 45)
                        throw new LicHelperException("服务返回的数据超时无效");
                    int serPro = 0;
                    var curBranchno = ss[1];
                    var curOperid = ss[2];
                    int.TryParse(ss[3], out serPro);
                    // The branch, operator and product id echoed in the reply must match the
                    // request. Branch and operator are compared case-insensitively after trimming;
                    // a product id that fails to parse becomes 0. Any mismatch throws.
                    if (!curBranchno.Equals(dataReq.BranchNo.Trim(), StringComparison.CurrentCultureIgnoreCase)
                        || !curOperid.Equals(dataReq.OperId.Trim(), StringComparison.CurrentCultureIgnoreCase)
                        || serPro != dataReq.ProductId)
                    {
                        throw new LicHelperException("服务返回的登录数据异常");
                    }
                    result.Data.DynamicKey = ss[4];
                    int nlockState = 0, nlockType = 0;
                    // A state or type that fails to parse becomes 0, so the enums get their zero
                    // value instead of an error.
                    int.TryParse(ss[5], out nlockState);
                    int.TryParse(ss[6], out nlockType);
                    result.Data.State = (LockState)nlockState;
                    result.Data.Type = (LockType)nlockType;
                    result.Data.LockNo = ss[7];
                    result.Data.SerialNo = ss[8];
                    result.Data.SysNewDate = ss[9];
                    result.Data.ControlIdentification = ss[10];
                    result.Data.RegNum = ss[11];
                    result.Data.BranchRegNum = ss[12];
                    result.Data.Customer = ss[13];
                    Logger.LogNew(string.Format("LoginSoftV2  End  operId:{0} branchNo :{1} flag:{3}   result3:{2}", operId, branchNo, Newtonsoft.Json.JsonConvert.SerializeObject(result), flag));
                }
                else
                    throw new LicHelperException("服务返回的数据验签失败");
                // The shared dynamic key is overwritten, and persisted through DbDynamicKey, only
                // when the new one is non-empty and differs from the stored one.
                // OnlineRefreshSoftV2 falls back to this stored key.
                if (!string.IsNullOrEmpty(result.Data.DynamicKey))
                {
                    string oldDynamicKey = LicenseHelperV2Common.DynamicKey;
                    if (!oldDynamicKey.Equals(result.Data.DynamicKey))
                    {
                        LicenseHelperV2Common.DynamicKey = result.Data.DynamicKey;
                        LicenseHelperV2Common.DbDynamicKey(result.Data.DynamicKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, from transport, signature, decryption, parsing or validation,
                // collapses to -1 plus this prefix and the exception text. result keeps whatever
                // was filled in before the throw.
                message = "请求许可服务异常[9010]:" + ex.Message;
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Checks whether an operator is still online. The reply is verified with the RSA key but
        /// decrypted with the dynamic key, not the fixed AES key. A decryption or parse failure is
        /// not an error: the method returns 0 with Code Failure and IsOnline false.
        /// </summary>
        private int OnlineRefreshSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            result = new LockOperResult<LockLoginResultData>
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData
                {
                    IsOnline = false,
                    Content = string.Empty,
                    Sign = string.Empty,
                }
            };
            try
            {
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestOnLineV2,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = sysGuid,
                    Data = string.Empty
                };
                Response<DataContent> resp = LicenseV2Request(dataReq);
                if (SignatureTool.RSACheckContent(resp.Data.Content, resp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                {
                    string decContent = string.Empty;
                    Response<string> resp2 = null;
                    try
                    {
                        // Only on the Flag 0 path does an empty caller key fall back to the key
                        // stored by the last login.
                        if (string.IsNullOrEmpty(dynamicKey) && dataReq.Flag == 0)
                            dynamicKey = LicenseHelperV2Common.DynamicKey;
                        decContent = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", dynamicKey, _BS_AESVOR);
                        // The decrypted text is deserialized only if it contains both "Code" and
                        // "Data" property names. A wrong key usually yields text without them,
                        // leaving resp2 null.
                        if (decContent.IndexOf("\"Code\"") >= 0 && decContent.IndexOf("\"Data\"") >= 0)
                            resp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(decContent);
                    }
                    catch
                    {
                        resp2 = null;
                    }
                    // When resp2 is null, result stays at its preset Failure and the method still
                    // returns 0, so callers must check result.Code and IsOnline, not only the
                    // return value.
                    if (resp2 != null)
                    {
                        result.Code = (LockOperResultCode)resp2.Code;
                        result.Message = resp2.Message ?? string.Empty;
                        result.Version = resp2.Version;
                        // Flag 1 returns the raw encrypted Content and Sign, as LoginSoftV2 does,
                        // without reading the fields.
                        if (dataReq.Flag == 1)
                        {
                            result.Data.Content = resp.Data.Content;
                            result.Data.Sign = resp.Data.Sign;
                        }
                        else
                        {
                            var ss = resp2.Data.Split('\t');
                            var gltime = DateTime.ParseExact(ss[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                            var ts = DateTime.Now - gltime;
                            // Same 45-minute window as login. Here an expired reply throws, so the
                            // method returns -1 with the 9011 message.
                            if (Math.Abs(ts.TotalMinutes) > 45)
                                throw new LicHelperException("服务返回的数据超时无效");
                            int serPro = 0;
                            var curBranchno = ss[1];
                            var curOperid = ss[2];
                            int.TryParse(ss[3], out serPro);
                            // Unlike login, a mismatch does not throw. IsOnline is true only when
                            // branch, operator and product id all match and field 4 is exactly
                            // "Y".
                            result.Data.IsOnline = curBranchno.Equals(dataReq.BranchNo.Trim(), StringComparison.CurrentCultureIgnoreCase)
                                    && curOperid.Equals(dataReq.OperId.Trim(), StringComparison.CurrentCultureIgnoreCase)
                                    && serPro == dataReq.ProductId
                                    && ss[4].Equals("Y");
                        }
                    }
                }
                else
                    throw new LicHelperException("服务返回的数据验签失败");
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9011]:" + ex.Message;
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Logs an operator out. The reply is decrypted with the fixed AES key but its signature is
        /// not checked. A non-zero inner code becomes an exception, so a returned 0 always comes
        /// with result.Code 0.
        /// </summary>
        private int LogoutSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            result = new LockOperResult<LockLoginResultData>();
            try
            {
                LicenseRequest dataReq = new LicenseRequest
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
                Response<DataContent> resp = LicenseV2Request(dataReq);
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                Response<string> resp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                if (resp2.Code != 0)
                    throw new LicHelperException(resp2.Message);
                result.Code = (LockOperResultCode)resp2.Code;
                result.Message = resp2.Message;
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9012]:"+ex.Message;
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Lists online sessions, optionally filtered by branch and operator; empty filters are
        /// sent as empty tab-separated parts. It never throws: on failure it returns an empty list
        /// and sets message.
        /// </summary>
        private List<OnlineUser> OnlineListSoftV2(string tradeV, ref string message, string queryBranchNo = "", string queryOperId = "")
        {
            List<OnlineUser> listData = new List<OnlineUser>();
            try
            {
                // Sent under fixed branch "0000" and operator "1001", not the caller's identity.
                LicenseRequest dataReq = new LicenseRequest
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
                // ListOnline throws on a non-zero inner code, and that exception is caught below
                // with the 9013 prefix.
                Response<string> resp = ListOnline(dataReq);
                if (resp.Code == 0)
                {
                    string[] rows = resp.Data.Split(new string[] { "\n" }, StringSplitOptions.None);
                    int i = 1;
                    foreach (string row in rows)
                    {
                        string[] fields = row.Split(new string[] { "\t" }, StringSplitOptions.None);
                        // Rows are split on "\n" and fields on tab. Rows with 9 or fewer fields,
                        // such as a trailing empty line, are skipped and do not use up a row
                        // number.
                        if (fields.Length > 9)
                        {
                            // Fields 3, 4 and 9 are flags, with "1" meaning set. Times 5 and 6 and
                            // guids 7 and 8 belong to the web and POS sessions. The guid is taken
                            // from the web session when it is online, otherwise from the POS
                            // session.
                            var data = new OnlineUser
                            {
                                row_number = i + "",
                                branch_no = fields[1],
                                oper_id = fields[2],
                                web_online = fields[3] == "1" ? "是" : "---",
                                pos_online = fields[4] == "1" ? "是" : "---",
                                web_time = fields[3] == "1" ? fields[5] : "---",
                                pos_time = fields[4] == "1" ? fields[6] : "---",
                                guid = fields[3] == "1" ? fields[7] : fields[8],
                                kz_online = fields[9] == "1" ? "是" : "---"
                            };
                            // A row online on both web and POS becomes two entries. The web entry
                            // keeps number i, and the POS entry gets i+1 but is added to the list
                            // first. Example: if the first row has both, the list gets POS "2",
                            // then web "1", and the next row starts at 3. For flags that are not
                            // set, the split-off POS entry uses a different text from the dash
                            // placeholder.
                            if (fields[3] == "1" && fields[4] == "1")
                            {
                                data.pos_online = "---";
                                data.pos_time = "---";
                                data.kz_online = "---";
                                listData.Add(new OnlineUser
                                {
                                    row_number = (++i) + "",
                                    branch_no = fields[1],
                                    oper_id = fields[2],
                                    web_online = "---",
                                    pos_online = fields[4] == "1" ? "是" : "否",
                                    web_time = "---",
                                    pos_time = fields[6],
                                    guid = fields[8],
                                    kz_online = fields[9] == "1" ? "是" : "否"
                                });
                            }
                            i++;
                            listData.Add(data);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(resp.Message))
                    message = resp.Message;
                else
                    message = "查询失败！";
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9013]:" + ex.Message;
            }
            return listData;
        }

        /// <summary>
        /// Reads license grant details. After a valid signature it always returns 0 and copies the
        /// service code into result.Code. result.Data is filled only when the reply has at least 11
        /// CRLF-separated lines; otherwise it stays at its defaults.
        /// </summary>
        private int GrantInfoSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockGrantResultData> result, ref string message)
        {
            try
            {
                Logger.LogNew(string.Format("GrantInfoSoftV2  Begin  operId:{0} branchNo :{1}  ", operId, branchNo));
                result = new LockOperResult<LockGrantResultData>
                {
                    Code = LockOperResultCode.Failure,
                    Data = new LockGrantResultData(),
                    Message = string.Empty
                };
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestGrantInfoV2,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo.Trim(),
                    OperId = operId.Trim(),
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = string.Empty
                };
                Response<DataContent> dataResp = LicenseV2Request(dataReq);
                if (SignatureTool.RSACheckContent(dataResp.Data.Content, dataResp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                {
                    dataResp.Data.Content = SignatureTool.AESDecrypt(dataResp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    Logger.LogNew(string.Format("GrantInfoSoftV2  End  operId:{0} branchNo :{1}  \r\n result: {2}", operId, branchNo, dataResp.Data.Content));
                    var dataResp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(dataResp.Data.Content);
                    result.Code = (LockOperResultCode)dataResp2.Code;
                    result.Message = dataResp2.Message;
                    // Regex.Split on a literal "\r\n" splits the same way string.Split would;
                    // IgnoreCase has no effect on this pattern.
                    string[] lines = Regex.Split(dataResp2.Data, "\r\n", RegexOptions.IgnoreCase);
                    if (lines.Length >= 11)
                    {
                        int clientNumber = 0;
                        int branchNumber = 0;
                        int.TryParse(lines[3], out clientNumber);
                        int.TryParse(lines[9], out branchNumber);
                        result.Data.LockNo = lines[0];
                        result.Data.SerialNo = lines[1];
                        result.Data.State = lines[2].Equals("注册") ? LockState.Register : LockState.Unregister;
                        result.Data.ClientNumber = clientNumber;
                        result.Data.Customer = lines[4];
                        result.Data.Area = lines[5];
                        result.Data.RegisterDate = lines[6];
                        result.Data.PurchaseDate = lines[7];
                        result.Data.Agent = lines[8];
                        result.Data.BranchNumber = branchNumber;
                        result.Data.IsDemo = lines[10].Equals("演示锁");
                    }
                    return 0;
                }
                throw new LicHelperException("服务返回的数据验签失败");
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9014]:" + ex.Message;
                Logger.LogNew(string.Format("GrantInfoSoftV2  Error  operId:{0} branchNo :{1}  \r\n err: {2}", operId, branchNo, ex.ToString()));
            }
            // Reached only after the catch, so every failure returns -1. A signature failure is
            // thrown and ends up here too.
            return -1;
        }

        /// <summary>
        /// Forces another operator's session out. It is sent under fixed branch "0000" and operator
        /// "1001", with the target branch, operator and flag tab-separated in Data. The reply is
        /// decrypted without a signature check. Returns true only on inner code 0; result is never
        /// assigned.
        /// </summary>
        private bool ForceOutSoftV2(string sysGuid, string outOperId, string outBranchNo, int outFlag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestForciblyOut,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = "0000",
                    OperId = "1001",
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = outBranchNo.Trim() + "\t" + outOperId.Trim() + "\t" + outFlag
                };
                Response<DataContent> resp = LicenseV2Request(dataReq);
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                Response<string> resp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                if (resp2.Code != 0)
                    throw new LicHelperException(resp2.Message);
                return true;
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9015]:" + ex.Message;
            }
            return false;
        }

        private int LicenseVersionSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                result = new LockOperResult<LockLoginResultData>
                {
                    Code = LockOperResultCode.Failure,
                    Data = new LockLoginResultData(),
                    Message = string.Empty
                };
                LicenseRequest dataReq = new LicenseRequest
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
                Response<DataContent> resp = LicenseV2Request(dataReq);
                string vStr = "1.0.0.0";
                Response<string> dataResp = null;
                try
                {
                    resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    dataResp = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                    if (!string.IsNullOrEmpty(dataResp.Data.Trim()))
                        vStr = dataResp.Data.Trim();
                }
                catch
                {
                }
                result.Code = (LockOperResultCode)0;
                result.Message = string.Empty;
                result.Data.Content = vStr;
                return 0;
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9016]:" + ex.Message;
            }
            return -1;
        }

        /// <summary>
        /// Registers the given guid. Data is "1", CRLF, then the trimmed guid, sent under the fixed
        /// branch and operator. The reply is not decrypted: result gets the outer envelope's code
        /// and message, and the return is 0 whatever that code is.
        /// </summary>
        private int RegisterSoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            result = new LockOperResult<LockLoginResultData>();
            try
            {
                string guid = sysGuid;
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestRegistered,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = "0000",
                    OperId = "1001",
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = "1" + "\r\n" + guid.Trim()
                };
                Response<DataContent> resp = LicenseV2Request(dataReq);
                result.Code = (LockOperResultCode)resp.Code;
                result.Message = resp.Message;
                return 0;
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9017]:" + ex.Message;
            }
            return -1;
        }

        /// <summary>
        /// Extends the license using the value passed in sysGuid as request Data. result is created
        /// only after the request succeeds, so on failure the caller's result object is left as it
        /// was passed in.
        /// </summary>
        private int DelaySoftV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                string secByDelay = sysGuid;
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestDelay,
                    ProductId = LicenseHelperV2Common.ProductId,
                    BranchNo = branchNo,
                    OperId = operId,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = 0,
                    SysGuid = string.Empty,
                    Data = secByDelay.Trim()
                };
                Response<DataContent> resp = LicenseV2Request(dataReq);
                result = new LockOperResult<LockLoginResultData>();
                result.Code = (LockOperResultCode)resp.Code;
                result.Message = resp.Message;
                return 0;
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9018]:" + ex.Message;
            }
            return -1;
        }

        /// <summary>
        /// Checks whether a value-added feature, identified by sysGuid, is enabled. Returns 0 only
        /// when the signed, fresh reply has "true" in field 1. A disabled feature and an error both
        /// give -1; only an error sets message.
        /// </summary>
        private int ValueAddedFunV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            try
            {
                string guid = sysGuid.Trim();
                string tOperId = operId.Trim();
                string dataStr = guid + "\t" + tOperId;
                // ProductId is not set on this request, so it keeps the LicenseRequest default,
                // unlike the login and grant requests.
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestCheckFunValueV2,
                    BranchNo = branchNo.Trim(),
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = dataStr
                };
                // Feature id "24" switches to the face-recognition request. Its Data uses the
                // untrimmed branch number in place of the feature id.
                if (guid == "24")
                {
                    dataReq.RequId = LicenseRequestId.iRequestCheckFaceRecognitionV2;
                    dataReq.Data = branchNo + "\t" + tOperId;
                }
                Response<DataContent> resp = LicenseV2Request(dataReq);
                if (SignatureTool.RSACheckContent(resp.Data.Content, resp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                {
                    resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                    Response<string> resp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                    var ss = resp2.Data.Split('\t');
                    var gltime = DateTime.ParseExact(ss[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                    var ts = DateTime.Now - gltime;
                    if (Math.Abs(ts.TotalMinutes) > 45)
                        throw new LicHelperException("服务返回的数据超时无效");
                    return ss[1].Equals("true") ? 0 : -1;
                }
                throw new LicHelperException("服务返回的数据验签失败");
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9019]:" + ex.Message;
            }
            return -1;
        }

        /// <summary>
        /// Does the same as ValueAddedFunV2, but with Flag 1 it returns 0 at once and passes the
        /// raw encrypted Content and Sign back through result.Data. It also starts result at
        /// Failure instead of leaving it untouched.
        /// </summary>
        private int AddedFunCheckV2(string sysGuid, string operId, string branchNo, int flag, string tradeV, string dynamicKey, ref LockOperResult<LockLoginResultData> result, ref string message)
        {
            result = new LockOperResult<LockLoginResultData>
            {
                Code = LockOperResultCode.Failure,
                Message = string.Empty,
                Data = new LockLoginResultData()
            };
            try
            {
                string guid = sysGuid.Trim();
                string tOperId = operId.Trim();
                string dataStr = guid + "\t" + tOperId;
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestCheckFunValueV2,
                    BranchNo = branchNo.Trim(),
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = dataStr
                };
                if (guid == "24")
                {
                    dataReq.RequId = LicenseRequestId.iRequestCheckFaceRecognitionV2;
                    dataReq.Data = branchNo + "\t" + tOperId;
                }
                Response<DataContent> resp = LicenseV2Request(dataReq);
                if (dataReq.Flag == 1)
                {
                    result.Data.Content = resp.Data.Content;
                    result.Data.Sign = resp.Data.Sign;
                    return 0;
                }
                else
                {
                    if (SignatureTool.RSACheckContent(resp.Data.Content, resp.Data.Sign, _pubKeyPem.ToString(), "GB2312", "SHA1", false))
                    {
                        resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                        Response<string> resp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                        var ss = resp2.Data.Split('\t');
                        var gltime = DateTime.ParseExact(ss[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                        var ts = DateTime.Now - gltime;
                        if (Math.Abs(ts.TotalMinutes) > 45)
                            throw new LicHelperException("服务返回的数据超时无效");
                        return ss[1].Equals("true") ? 0 : -1;
                    }
                    else
                        throw new LicHelperException("服务返回的数据验签失败");
                }
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9020]:" + ex.Message;
            }
            return -1;
        }

        /// <summary>
        /// Has the service encrypt the string passed in dynamicKey; a null value becomes empty. The
        /// outer and inner codes must both be 0. Unlike the other operations, failures are rethrown
        /// as LicHelperException with the 9021 prefix and inner exception, and message is never
        /// set.
        /// </summary>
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
                string dataStrV2 = dynamicKey ?? string.Empty;
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestEncryptStr2020,
                    BranchNo = string.Empty,
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = dataStrV2.Trim()
                };
                Response<DataContent> resp = LicenseV2Request(dataReq);
                // The outer code is checked before decryption, so a service-side error does not
                // reach AESDecrypt.
                if (resp.Code != 0)
                    throw new ApplicationException(resp.Message);
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                Response<string> resp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                if (resp2 == null)
                    throw new ApplicationException("服务返回数据异常");
                if (resp2.Code != 0)
                    throw new ApplicationException(resp2.Message);
                result.Data.Content = resp2.Data;
                result.Code = LockOperResultCode.Success;
                return 0;
            }
            catch (Exception ex)
            {
                throw new LicHelperException("请求许可服务异常[9021]:", ex);
            }
        }

        /// <summary>
        /// Has the service decrypt the string passed in dynamicKey. It works like
        /// LicenseEncryptString, but with the decrypt request id and the 9022 prefix.
        /// </summary>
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
                string dataStrV2 = dynamicKey ?? string.Empty;
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestDecryptStr2020,
                    BranchNo = string.Empty,
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = dataStrV2.Trim()
                };
                Response<DataContent> resp = LicenseV2Request(dataReq);
                if (resp.Code != 0)
                    throw new ApplicationException(resp.Message);
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                Response<string> resp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                if (resp2 == null)
                    throw new ApplicationException("服务返回数据异常");
                if (resp2.Code != 0)
                    throw new ApplicationException(resp2.Message);
                result.Data.Content = resp2.Data;
                result.Code = LockOperResultCode.Success;
                return 0;
            }
            catch (Exception ex)
            {
                throw new LicHelperException("请求许可服务异常[9022]:", ex);
            }
        }

        /// <summary>
        /// Batch decryption of the text passed in dynamicKey, with the 9023 prefix.
        /// </summary>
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
                // There is no null fallback here, so a null dynamicKey throws
                // NullReferenceException inside the try and reaches the caller wrapped as
                // LicHelperException.
                string dataStrV2 = dynamicKey.Trim();
                LicenseRequest dataReq = new LicenseRequest
                {
                    RequId = LicenseRequestId.iRequestDecryptBatchAmt,
                    BranchNo = string.Empty,
                    OperId = string.Empty,
                    DbName = LicenseHelperV2Common.DB_NAME,
                    Flag = flag,
                    SysGuid = string.Empty,
                    Data = dataStrV2
                };
                Response<DataContent> resp = LicenseV2Request(dataReq);
                if (resp.Code != 0)
                    throw new ApplicationException(resp.Message);
                resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
                Response<string> resp2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
                if (resp2 == null)
                    throw new ApplicationException("许可服务返回数据异常");
                if (resp2.Code != 0)
                    throw new ApplicationException(resp2.Message);
                result.Data.Content = resp2.Data;
                result.Code = LockOperResultCode.Success;
                return 0;
            }
            catch (Exception ex)
            {
                throw new LicHelperException("请求许可服务异常[9023]:", ex);
            }
        }

        /// <summary> 许可服务版本是否低于最低要求版本
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsLicenseVersionLower(ref string message)
        {
            try
            {
                var lockOperResult = default(LockOperResult<LockLoginResultData>);

                string remoteVStr = string.Empty;
                // A fresh guid and the fixed "1001"/"0000" identity are sent. result is read only
                // on return 0, and LicenseVersionSoftV2 then always sets Content.
                if (this.LicenseVersionSoftV2(Guid.NewGuid().ToString(), "1001", "0000", 0, "", string.Empty, ref lockOperResult, ref message) == 0)
                {
                    remoteVStr = lockOperResult.Data.Content;
                }
                // Treated as lower when no version came back, which happens when the version
                // request failed in transport, or when the text does not parse as a Version.
                if (string.IsNullOrEmpty(remoteVStr))
                    return true;
                Version remoteV = new Version();
                if (!Version.TryParse(remoteVStr, out remoteV))
                    return true;
                Version minV = new Version();
                Version.TryParse(LicenseHelperV2Common.MIN_V, out minV);
                return remoteV.CompareTo(minV) < 0;
            }
            catch (Exception ex)
            {
                message = "请求许可服务异常[9025]:" + ex.Message;
            }
            // The catch returns false, meaning not lower, and sets message with code 9025.
            return false;
        }

        #region 公共 V2

        /// <summary>
        /// Connection and crypto settings. They are empty or null until LicenseInit runs, and
        /// LicenseV2Request runs it before every request, so any code reading them must come after
        /// at least one request.
        /// </summary>
        private string _url = string.Empty;
        private string _BS_AESKEY = string.Empty;
        private string _BS_AESVOR = string.Empty;
        private StringBuilder _pubKeyPem;

        private void LicenseInit()
        {
            // The endpoint is rebuilt on every call from LicenseHelperV2Common.DB_HOST with a
            // fixed port and path, so a changed host takes effect on the next request.
            _url = "http://" + LicenseHelperV2Common.DB_HOST + ":15150/check/lsv2";
            _BS_AESKEY = "<AES_KEY>";
            _BS_AESVOR = "<AES_IV>";
            // A new StringBuilder is made on each call, so the appended key body is never doubled.
            // The body is the base64 public key passed to each RSACheckContent call.
            this._pubKeyPem = new StringBuilder();
            _pubKeyPem.Append("MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDfQAa/oZekBwCjjUMtx8EP/Xrx");
            _pubKeyPem.Append("17EV5hfc4MooWa7v+TFGf12qhAJxA+CAZ9eHXXqpUSHdiveB2o+mBm3LI1sVPVBN");
            _pubKeyPem.Append("R7rXs5eBbtUwORg+c4mpLh6CsQ0c9c33I7kp+5g7PxbzbyrhWbyDn82WY4Uhc+8R");
            _pubKeyPem.Append("vj8ph7DJl7FJQz5MHQIDAQAB");
        }

        /// <summary>
        /// V2通用接收方法，使用AES加密
        /// </summary>
        /// <param name="dataReq"></param>
        /// <returns></returns>
        private Response<DataContent> LicenseV2Request(LicenseRequest dataReq)
        {
            try
            {
                // Runs before any use of the key fields. ListOnline and the callers that decrypt
                // afterwards rely on this having happened in this call.
                LicenseInit();
                string tsjosn = Newtonsoft.Json.JsonConvert.SerializeObject(dataReq);
                string retContent = HttpPost(tsjosn, false);
                Response<DataContent> dataResp = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<DataContent>>(retContent);
                return dataResp;
            }
            catch (Exception ex)
            {
                // Every transport or deserialization failure is wrapped with a fixed message, and
                // each caller's catch adds its own bracketed code.
                throw new LicHelperException("请求许可服务异常", ex);
            }
        }

        /// <summary>
        /// Decrypts with the fixed AES key without a signature check and throws on any non-zero
        /// inner code, so it returns only replies with code 0.
        /// </summary>
        private Response<string> ListOnline(LicenseRequest dataReq)
        {
            Response<DataContent> resp = LicenseV2Request(dataReq);
            resp.Data.Content = SignatureTool.AESDecrypt(resp.Data.Content, "GB2312", _BS_AESKEY, _BS_AESVOR);
            Response<string> dataResp = Newtonsoft.Json.JsonConvert.DeserializeObject<Response<string>>(resp.Data.Content);
            if (dataResp.Code != 0)
                throw new LicHelperException(dataResp.Message);
            return dataResp;
        }

        /// <param name="dataReqJson"></param>
        /// <param name="signed">标记输入已签名(加密)</param>
        private string HttpPost(string dataReqJson, bool signed = false)
        {
            string data = string.Empty;
            // Every caller passes false, so the JSON is always AES-encrypted here with the fixed
            // key and IV as GB2312 text.
            if (signed)
            {
                data = dataReqJson;
            }
            else
            {
                data = SignatureTool.AESEncrypt(dataReqJson, "GB2312", _BS_AESKEY, _BS_AESVOR);
            }
            // The encrypted text goes into the Content of an outer JSON envelope with version
            // "1.0.0", and that envelope is what gets posted.
            Request<Default> req2 = new Request<Default>
            {
                Version = "1.0.0",
                Data = new Default
                {
                    Content = data,
                }
            };
            data = Newtonsoft.Json.JsonConvert.SerializeObject(req2);
            try
            {
                return LicenseHelperV2Common.Post(_url, data);
            }
            catch
            {
                //错误重试一次
            }
            // A failed first post is retried once with the same body. An exception from this
            // second attempt propagates to LicenseV2Request.
            return LicenseHelperV2Common.Post(_url, data);
        }

        #endregion 公共 V2
    }
}
