/*
 * Handles the platform calls for the static service, all sharing one sign-in token stored in
 * param.FaceSettingData.RsLigSignData. The abstract base signs in with the configured phone and
 * password. The face-data function and the form-based register function sign in only when no token
 * is cached, send it as a bearer header, and clear it when the platform answers unauthorized so
 * the next call logs in again. Face data arrives as recent entry events that are filtered, reduced
 * to one per person and trimmed to six, with optional picture download. Registration either posts
 * a form to the customers endpoint or, in the micro-service variant, passes a stored image and
 * capture time to an SDK call and maps its result codes to messages.
 */
using FaceRecognition.Common;
using FaceRecognition.Model;
using FaceRecognition.Model.ReadSense;
using System;
using System.Collections.Generic;
using System.Text;

namespace FaceRecognition.Func.ReadSense
{
    /// <summary>
    /// 获取授权
    /// 光麟
    /// 静态服务
    /// </summary>
    abstract class Rs_Lig_Sta_FuncBase<T> : FuncBase<T, VipAndSetData>
    {
        /// <summary>
        /// This follows the same steps as the continuous-service sign-in, except that the token
        /// goes into FaceSettingData.RsLigSignData. Data is true only when a non-empty auth_token
        /// was stored, while Status is Success for any call that does not throw.
        /// </summary>
        internal override FuncResult<bool> SignIn(VipAndSetData param)
        {
            var ret = new FuncResult<bool>();
            ret.Status = FuncResultStatus.Fail;
            ret.Data = false;
            try
            {
                StringBuilder parameters = new StringBuilder();
                // The anonymous object serializes to a JSON body with phone and password nested
                // under admin.
                parameters.Append(HttpClient.SerializeObject(new { admin = new { phone = param.FaceSettingData.Acc, password = param.FaceSettingData.Pwd } }));

                var result = HttpClient.SendData(ModelType.ReadSense, param.FaceSettingData.Url2 + "v1/admins/sign_in", parameters.ToString(), null, true, 30000, 60000);
                var otherData = HttpClient.DeserializeObject<SignInData>(result);
                if (otherData == null || string.IsNullOrEmpty(otherData.auth_token))
                {
                    ret.Msg = "未获取到平台授权信息";
                }
                else
                {
                    param.FaceSettingData.RsLigSignData = otherData;
                    ret.Data = true;
                }
                ret.Status = FuncResultStatus.Success;
            }
            catch (Exception ex)
            {
                // The exception message is searched first for the unauthorized marker, then for
                // 404, to choose a message the user can act on.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("未经授权"))
                {
                    ret.Msg = "平台账号或密码错误";
                }
                else if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("404"))
                {
                    ret.Msg = "获取授权信息失败\r\n请检查平台地址，账号、密码是否正确";
                }
                else
                {
                    ret.Msg = "获取授权信息失败";
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("从平台获取授权信息出错");
                LogWriter.WriteErrLog(sb.ToString(), ex);
            }
            return ret;
        }
    }

    /// <summary>
    /// 获取人脸数据
    /// 光麟
    /// 静态服务
    /// </summary>
    class Rs_Lig_Sta_FaceDataFunc : Rs_Lig_Sta_FuncBase<List<FaceData>>
    {
        internal override FuncResult<List<FaceData>> Func(VipAndSetData param)
        {
            var ret = new FuncResult<List<FaceData>>();
            ret.Status = FuncResultStatus.Fail;
            try
            {
                #region 判断是否调用过SignIn方法

                // A null token means either no sign-in has happened yet or the last token was
                // rejected and cleared, so sign-in runs first.
                if (param.FaceSettingData.RsLigSignData == null)
                {
                    var signRet = SignIn(param);
                    if (!signRet.Data)
                    {
                        ret.Msg = signRet.Msg;
                        return ret;
                    }
                }

                #endregion

                StringBuilder url = new StringBuilder();
                url.Append(param.FaceSettingData.Url2);
                // Events are requested newest first, only of type in, for the configured device.
                url.Append("v1/company/events?order_by=capture_at&sort_by=desc&event_type=in&device_id=");
                url.Append(param.FaceSettingData.DeviceId);
                url.Append("&from_date=");
                // Formatting and re-parsing trims the start time to whole seconds. With TimeSpace
                // 60 at 14:05:10.4, events are requested from 14:04:10 onward.
                var startDate = DateTime.Parse(DateTime.Now.AddSeconds(-param.FaceSettingData.TimeSpace).ToString("yyyy-MM-dd HH:mm:ss"));
                url.Append(HttpClient.DateTimeToUNIX(startDate, HttpClient.UNIXPrecision).ToString());


                var dicHeaders = new Dictionary<string, string>();
                // The token was checked or freshly obtained above, so it is present at this point.
                dicHeaders.Add("authorization", "Bearer " + param.FaceSettingData.RsLigSignData.auth_token);

                var result = HttpClient.SendData(ModelType.ReadSense, url.ToString(), String.Empty, dicHeaders, false, 30000, 60000);
                var eventDataList = HttpClient.DeserializeObject<List<EventData_Lig>>(result);
                if (eventDataList != null && eventDataList.Count > 0)
                {
                    for (int i = 0; i < eventDataList.Count; i++)
                    {
                        // This drops events that lack a person ID or an original face URL, or
                        // whose first face scores 0.5 or less. After a removal, i-- re-examines
                        // the element that moved into slot i.
                        if (string.IsNullOrEmpty(eventDataList[i].person_id) || eventDataList[i].original_face == null || string.IsNullOrEmpty(eventDataList[i].original_face.url) || eventDataList[i].first_face == null || eventDataList[i].first_face.face_score <= 0.5f)
                        {
                            eventDataList.Remove(eventDataList[i]);
                            i--;
                        }
                    }

                    //去除list中重复的id
                    if (eventDataList.Count > 1)
                    {
                        // Only the first event per person_id is kept; IDs P1, P2, P1 reduce to P1,
                        // P2. With the newest-first query order, the kept event is the most recent
                        // capture, and j-- rechecks the refilled slot.
                        for (var i = 0; i < eventDataList.Count; i++)
                        {
                            var faceid = eventDataList[i].person_id;
                            for (int j = i + 1; j < eventDataList.Count; j++)
                            {
                                if (eventDataList[j].person_id == faceid)
                                {
                                    eventDataList.Remove(eventDataList[j]);
                                    j--;
                                }
                            }
                        }
                    }

                    var data = new List<FaceData>();
                    // At most six people are returned, taken from the front of the cleaned list.
                    for (int i = 0; i < 6 && i < eventDataList.Count; i++)
                    {
                        FaceData item = new FaceData();
                        item.FaceID = eventDataList[i].person_id;
                        item.PicUrl = eventDataList[i].original_face.url;
                        item.Age = eventDataList[i].first_face.age;
                        if (param.IsDownLoadPic)
                        {
                            try
                            {
                                // Download failures are ignored, so the entry is still returned
                                // with its URL but without a picture.
                                item.Pic = HttpClient.DownloadPic(item.PicUrl, 30000, 60000);
                            }
                            catch
                            {

                            }
                        }
                        data.Add(item);
                        // IsGetOne cuts the result down to the first accepted person.
                        if (param.IsGetOne)
                        {
                            break;
                        }
                    }

                        ret.Data = data;
                }
                // Success is also reported when no usable events came back; Data is null in that
                // case.
                ret.Status = FuncResultStatus.Success;
            }
            catch (Exception ex)
            {

                // Here, unauthorized means the bearer token was refused, so the message blames the
                // token rather than the password.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("未经授权"))
                {
                    ret.Msg = "平台授权码错误";
                    // 令牌已失效：清掉，下一次重新登录
                    param.FaceSettingData.RsLigSignData = null;
                }
                else if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("404"))
                {
                    ret.Msg = "获取人脸数据失败\r\n请检查硬件编号是否正确";
                }
                else
                {
                    ret.Msg = "获取人脸数据失败";
                }
                LogWriter.WriteErrLog("从平台获取人脸数据出错", ex);
            }
            return ret;
        }
    }

    /// <summary>
    /// 注册会员
    /// 光麟
    /// 静态服务
    /// </summary>
    class Rs_Lig_Sta_RegisterFunc : Rs_Lig_Sta_FuncBase<FaceData>
    {
        internal override FuncResult<FaceData> Func(VipAndSetData param)
        {
            var ret = new FuncResult<FaceData>();
            ret.Status = FuncResultStatus.Fail;
            try
            {
                #region 判断是否调用过SignIn方法

                // Registration reuses the cached token and signs in only when it is missing. A
                // failed sign-in returns its message with Status Fail.
                if (param.FaceSettingData.RsLigSignData == null)
                {
                    var signRet = SignIn(param);
                    if (!signRet.Data)
                    {
                        ret.Msg = signRet.Msg;
                        return ret;
                    }
                }

                #endregion

                // Values are URL-encoded, so an '&' or '=' in VipName or PicUrl stays inside its
                // own field.
                StringBuilder parameters = new StringBuilder();
                // The bracketed field names group name, avatar URL and group ID under customer in
                // the form body, and the group comes from the settings rather than the member.
                parameters.Append("customer[name]=");
                parameters.Append(System.Net.WebUtility.UrlEncode(param.VipData.VipName));
                parameters.Append("&customer[avatar_url]=");
                parameters.Append(System.Net.WebUtility.UrlEncode(param.VipData.PicUrl));
                parameters.Append("&customer[customer_group_id]=");
                parameters.Append(System.Net.WebUtility.UrlEncode(param.FaceSettingData.VipGroupId));
                parameters.Append("&synchronized=true");


                var dicHeaders = new Dictionary<string, string>();
                dicHeaders.Add("authorization", "Bearer " + param.FaceSettingData.RsLigSignData.auth_token);

                // The body is sent as a form with ModelType.FormData, unlike the JSON used for
                // sign-in.
                var result = HttpClient.SendData(ModelType.FormData, param.FaceSettingData.Url2 + "v1/company/customers", parameters.ToString(), dicHeaders, true, 30000, 60000);
                var dataResult = HttpClient.DeserializeObject<RegisterResult>(result);
                if (dataResult != null)
                {
                    // Success requires both a person_id and an avatar URL. The returned avatar
                    // URL, not the submitted PicUrl, becomes the FaceData picture, and Age is set
                    // to 0.
                    if (dataResult != null && !string.IsNullOrEmpty(dataResult.person_id) && dataResult.avatar != null && !string.IsNullOrEmpty(dataResult.avatar.url))
                    {
                        var getData = new FaceData();
                        getData.FaceID = dataResult.person_id;
                        getData.PicUrl = dataResult.avatar.url;
                        getData.Age = 0;
                        ret.Data = getData;
                        ret.Status = FuncResultStatus.Success;
                    }
                    else
                    {
                        ret.Msg = "注册会员失败";
                    }
                }
                else
                {
                    ret.Msg = "未收到返回数据";
                }
            }
            catch (Exception ex)
            {
                // A refused token is cleared here just as in the face-data call. A 404 message
                // points at the device ID.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("未经授权"))
                {
                    ret.Msg = "平台授权码错误";
                    // 令牌已失效：清掉，下一次重新登录
                    param.FaceSettingData.RsLigSignData = null;
                }
                else if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("404"))
                {
                    ret.Msg = "注册会员失败\r\n请检查硬件编号是否正确";
                }
                else
                {
                    ret.Msg = "注册会员失败";
                }
                LogWriter.WriteErrLog("注册会员出错", ex);
            }
            return ret;
        }
    }

    /// <summary>
    /// 注册会员
    /// 光麟
    /// C#微服务
    /// </summary>
    class Rs_Lig_Sta_RegisterMicroFunc : Rs_Lig_Sta_FuncBase<FaceData>
    {
        /// <summary>
        /// No sign-in check happens here, and the cached token is not used. The SDK call receives
        /// the whole FaceSettingData and reports platform errors through a status code instead of
        /// an exception.
        /// </summary>
        internal override FuncResult<FaceData> Func(VipAndSetData param)
        {
            var ret = new FuncResult<FaceData>();
            ret.Status = FuncResultStatus.Fail;
            string vipId = string.Empty;
            int errorCode = 0;
            try
            {
                // The SDK input is read from MicroDictionary: the image is keyed by the member's
                // PicUrl, and the capture time is keyed by capture_at.
                var mat = MicroDictionary.MicroDicMat[param.VipData.PicUrl];
                var capTime = MicroDictionary.MicroDicCap["capture_at"];
                RSFaceSDK_EX.FacePortalSDK rs = new RSFaceSDK_EX.FacePortalSDK();

                LogWriter.WriteLog("人脸注册请求开始\r\n----------------------------------", false);

                // vipId and errorCode are passed by ref so the SDK can return the new person ID
                // and a detailed error code alongside the status result.
                var result = rs.CreateCustomer(mat, param.FaceSettingData, capTime, ref vipId, ref errorCode);

                LogWriter.WriteLog("人脸注册请求结束，return_value: " + result.ToString() + ",person_uuid: " + vipId + "\r\n----------------------------------", false);

                // A result of 0 means success. Negative codes name a failing step or a duplicate
                // or bad-capture case, with errorCode appended to the step failures. Any other
                // code gets a generic message that is not logged and carries no errorCode.
                switch (result)
                {
                    case 0:
                        var getData = new FaceData();
                        // FaceID is the person ID set by the SDK, and PicUrl stays the caller's
                        // URL, which also served as the image key above.
                        getData.FaceID = vipId;
                        getData.PicUrl = param.VipData.PicUrl;
                        getData.Age = 0;
                        ret.Data = getData;
                        ret.Status = FuncResultStatus.Success;
                        break;
                    case -1:
                        ret.Msg = "初始化用户失败，请检查用户名和密码是否正确！ " + errorCode.ToString();
                        LogWriter.WriteLog("初始化用户失败，请检查用户名和密码是否正确！ " + errorCode.ToString(), false);
                        break;
                    case -2:
                        ret.Msg = "rsFacePortalRegisterDevice方法出错! " + errorCode.ToString();
                        LogWriter.WriteLog("rsFacePortalRegisterDevice方法出错! " + errorCode.ToString(), false);
                        break;
                    case -3:
                        ret.Msg = "rsFacePortalRecognition方法出错！ " + errorCode.ToString();
                        LogWriter.WriteLog("rsFacePortalRecognition方法出错！ " + errorCode.ToString(), false);
                        break;
                    case -4:
                        ret.Msg = "rsFacePortalCreateCustomer方法出错！ " + errorCode.ToString();
                        LogWriter.WriteLog("rsFacePortalCreateCustomer方法出错！ " + errorCode.ToString(), false);
                        break;
                    case -5:
                        ret.Msg = "rsFacePortalLogout方法出错！ " + errorCode.ToString();
                        LogWriter.WriteLog("rsFacePortalLogout方法出错！ " + errorCode.ToString(), false);
                        break;
                    case -10:
                        ret.Msg = "该会员已在平台注册过！";
                        LogWriter.WriteLog("该会员已在平台注册过！", false);
                        break;
                    case -11:
                        ret.Msg = "注册未成功，请检查抓拍人脸是否正常！";
                        LogWriter.WriteLog("注册未成功，请检查抓拍人脸是否正常！", false);
                        break;
                    default:
                        ret.Msg = "人脸识别请求异常";
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while reading MicroDictionary, ends up here
                // with its message appended to the failure text.
                ret.Msg = "注册会员失败" + ex.Message;
                LogWriter.WriteErrLog("注册会员出错", ex);
            }
            return ret;
        }
    }
}
