/*
 * Fetches recent face events for one shop from the platform and turns them into FaceData, one
 * entry per person. Func reuses the token kept in param.OtherData and calls the base class SignIn
 * only when no token is stored; SignIn fills OtherData, and the request header then reads it.
 * Events with no person id or no original face URL are dropped, and later repeats of a person are
 * removed so the first one is kept. An unauthorized error clears the stored token, so the next
 * call signs in again.
 */
using FaceRecognition.Model;
using FaceRecognition.Model.ReadSense;
using FaceRecognition.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FaceRecognition.Func.ReadSense
{
    /// <summary>
    /// 光线猎手人脸数据服务
    /// </summary>
    class Rs_Con_FaceDataFunc : Rs_Con_FuncBase<List<FaceData>>
    {
        internal override FuncResult<List<FaceData>> Func(ServiceSettingData param)
        {
            FuncResult<List<FaceData>> result = new FuncResult<List<FaceData>>();
            result.Status = FuncResultStatus.Fail;
            try
            {
                // With no stored token, sign in first; if SignIn's Data is false (no token came
                // back, or the request failed), the call ends with SignIn's message and status
                // Fail.
                if (param.OtherData == null)
                {
                    var signInRes = SignIn(param);
                    if (!signInRes.Data)
                    {
                        result.Msg = signInRes.Msg;
                        return result;
                    }
                }
                var sb = new StringBuilder();
                sb.Append(param.Url + "company/events?shop_id=");
                sb.Append(param.ShopId);
                sb.Append("&from_date=");
                // The window starts TimeSpace seconds before now, so TimeSpace 60 asks for the
                // last minute of events. Formatting to whole seconds and parsing back drops the
                // sub-second part before the UNIX conversion.
                sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.AddSeconds(-param.TimeSpace).ToString("yyyy-MM-dd HH:mm:ss")), HttpClient.UNIXPrecision).ToString());
                Dictionary<string, string> dicHeaders = new Dictionary<string, string>();
                // The cast expects OtherData to hold the SignInData that SignIn stores there.
                dicHeaders.Add("authorization", "Bearer " + ((SignInData)param.OtherData).auth_token);
                var hr = HttpClient.SendData(ModelType.ReadSense, sb.ToString(), string.Empty, dicHeaders, false, 30000, 60000);
                var eventList = HttpClient.DeserializeObject<List<EventData>>(hr);
                if (eventList != null && eventList.Count > 0)
                {
                    //修改原因的过滤 取消face 获取original_face
                    for (int i = 0; i < eventList.Count; i++)
                    {
                        // Removing the element at i and then stepping i back keeps the element
                        // that slides into slot i from being skipped.
                        if (string.IsNullOrEmpty(eventList[i].person_id) || eventList[i].original_face == null || string.IsNullOrEmpty(eventList[i].original_face.url))
                        {
                            eventList.Remove(eventList[i]);
                            i--;
                        }
                    }
                    if (eventList.Count > 1)
                    {
                        // Later events for an id already seen are removed, so ids A, B, A, C
                        // become A, B, C, each keeping its first event.
                        for (int i = 0; i < eventList.Count; i++)
                        {
                            var personId = eventList[i].person_id;
                            for (int j = i + 1; j < eventList.Count; j++)
                            {
                                if (eventList[j].person_id == personId)
                                {
                                    eventList.Remove(eventList[j]);
                                    j--;
                                }
                            }
                        }

                    }


                    var lstFaceData = new List<FaceData>();

                    for (int i = 0; i < eventList.Count; i++)
                    {
                        var fd = new FaceData();
                        fd.FaceID = eventList[i].person_id;
                        fd.PicUrl = eventList[i].original_face.url;
                        fd.Age = eventList[i].age;
                        lstFaceData.Add(fd);
                    }

                    // If every event was filtered out, Data is an empty list. If the response held
                    // no events, Data is left unset. In both cases Status is still Success.
                    result.Data = lstFaceData;
                }
                result.Status = FuncResultStatus.Success;
            }
            catch (Exception ex)
            {
                // The message is chosen by matching the exception text. Only the unauthorized case
                // clears the token. A 404 message asks the user to check the device number.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("未经授权"))
                {
                    result.Msg = "平台授权码错误";
                    // 令牌已失效：清掉，下一次重新登录
                    param.OtherData = null;
                }
                else if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("404"))
                {
                    result.Msg = "获取人脸数据失败\r\n请检查硬件编号是否正确";
                }
                else
                {
                    result.Msg = "获取人脸数据失败";
                }
                LogWriter.WriteErrLog("从平台获取人脸数据出错", ex);
            }
            return result;
        }
    }
}
