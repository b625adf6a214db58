/*
 * Reads recent entry events for one device from the platform, using a bearer token that is
 * obtained once and cached on the ServiceSettingData passed in. The abstract base supplies SignIn,
 * which posts the account's phone and password as JSON and stores the returned SignInData in
 * param.OtherData. The face-data function signs in only when that slot is empty, and clears it
 * when the platform rejects the token so the next call signs in again. Events are filtered,
 * reduced to one per person and returned in full, with no count limit and no picture download.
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
    /// 持续服务
    /// </summary>
    abstract class Rs_Lig_Con_FuncBase<T> : FuncBase<T, ServiceSettingData>
    {
        /// <summary>
        /// Status is Success whenever the request completes without an exception, even if no token
        /// came back. Callers must check Data, which is true only when a non-empty auth_token was
        /// stored.
        /// </summary>
        internal override FuncResult<bool> SignIn(ServiceSettingData param)
        {
            var ret = new FuncResult<bool>();
            ret.Status = FuncResultStatus.Fail;
            ret.Data = false;
            try
            {
                StringBuilder parameters = new StringBuilder();
                // The anonymous object serializes to a JSON body with phone and password nested
                // under admin.
                parameters.Append(HttpClient.SerializeObject(new { admin = new { phone = param.Acc, password = param.Pwd } }));

                var result = HttpClient.SendData(ModelType.ReadSense, param.Url2 + "v1/admins/sign_in", parameters.ToString(), null, true, 30000, 60000);
                var otherData = HttpClient.DeserializeObject<SignInData>(result);
                if (otherData == null || string.IsNullOrEmpty(otherData.auth_token))
                {
                    ret.Msg = "未获取到平台授权信息";
                }
                else
                {
                    param.OtherData = otherData;
                    ret.Data = true;
                }
                ret.Status = FuncResultStatus.Success;
            }
            catch (Exception ex)
            {
                // Failures are sorted by text in the exception message. The unauthorized marker
                // means a wrong account or password, a 404 points at the address or credentials,
                // and anything else gets a general message.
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
    /// 持续服务
    /// </summary>
    class Rs_Lig_Con_FaceDataFunc : Rs_Lig_Con_FuncBase<List<FaceData>>
    {
        internal override FuncResult<List<FaceData>> Func(ServiceSettingData param)
        {
            var ret = new FuncResult<List<FaceData>>();
            ret.Status = FuncResultStatus.Fail;
            try
            {
                #region 判断是否调用过SignIn方法

                // OtherData acts as the sign-in cache: null means there is no token yet, so SignIn
                // runs. On failure, the method returns with Status Fail and SignIn's message.
                if (param.OtherData == null)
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
                url.Append(param.Url2);
                // Events are requested newest first, only of type in, for the configured device.
                // The start is TimeSpace seconds before now, cut to whole seconds before
                // conversion.
                url.Append("v1/company/events?order_by=capture_at&sort_by=desc&event_type=in&device_id=");
                url.Append(param.DeviceId);
                url.Append("&from_date=");
                url.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.AddSeconds(-param.TimeSpace).ToString("yyyy-MM-dd HH:mm:ss")), HttpClient.UNIXPrecision).ToString());


                var dicHeaders = new Dictionary<string, string>();
                // The cast relies on OtherData holding the SignInData stored by SignIn.
                dicHeaders.Add("authorization", "Bearer " + ((SignInData)param.OtherData).auth_token);

                var result = HttpClient.SendData(ModelType.ReadSense, url.ToString(), String.Empty, dicHeaders, false, 30000, 60000);
                var eventDataList = HttpClient.DeserializeObject<List<EventData_Lig>>(result);
                if (eventDataList != null && eventDataList.Count > 0)
                {
                    for (int i = 0; i < eventDataList.Count; i++)
                    {
                        // An event is kept only if it has a person ID, an original face with a
                        // URL, and a first face scoring above 0.5. A score of exactly 0.5 is
                        // dropped and 0.51 is kept. Stepping i back rechecks the element that
                        // shifted into the freed slot.
                        if (string.IsNullOrEmpty(eventDataList[i].person_id) || eventDataList[i].original_face == null || string.IsNullOrEmpty(eventDataList[i].original_face.url) || eventDataList[i].first_face == null || eventDataList[i].first_face.face_score <= 0.5f)
                        {
                            eventDataList.Remove(eventDataList[i]);
                            i--;
                        }
                    }

                    //去除list中重复的id
                    if (eventDataList.Count > 1)
                    {
                        // Later events with the same person_id are removed, so each person keeps
                        // the first event the platform returned. Under the newest-first order,
                        // that is the latest capture.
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
                    // Every remaining event is converted. Unlike the static-service version, there
                    // is no six-item limit and no picture download here.
                    for (int i = 0; i < eventDataList.Count; i++)
                    {
                        FaceData item = new FaceData();
                        item.FaceID = eventDataList[i].person_id;
                        item.PicUrl = eventDataList[i].original_face.url;
                        item.Age = eventDataList[i].first_face.age;
                        data.Add(item);
                    }
                    ret.Data = data;
                }
                // A null or empty event list still ends with Success and Data left null.
                ret.Status = FuncResultStatus.Success;
            }
            catch (Exception ex)
            {

                // Here, an unauthorized error means the cached token was refused rather than a
                // wrong password, hence the different message. A 404 points at the device ID in
                // the query string.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("未经授权"))
                {
                    ret.Msg = "平台授权码错误";
                    // 令牌已失效：清掉，下一次重新登录
                    param.OtherData = null;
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
}
