/*
 * Pulls recent face captures from the platform and turns them into at most six FaceData entries
 * for the caller. It first makes sure sign-in data is cached on param.FaceSettingData, calling the
 * base SignIn when it is missing. It then sends the stored keys as request headers, with a JSON
 * body giving a time window that ends now and starts TimeSpace seconds earlier. The returned
 * capture list is cleaned in place: entries without a person ID or image URL are dropped, and
 * later repeats of a person ID are dropped. The survivors are copied into FaceData, and their
 * pictures are downloaded when the caller asks for them.
 */
using FaceRecognition.Common;
using FaceRecognition.Model;
using FaceRecognition.Model.DeepGlint;
using System;
using System.Collections.Generic;
using System.Text;

namespace FaceRecognition.Func.DeepGlint
{
    /// <summary>
    /// 获取人脸数据
    /// 深智
    /// </summary>
    class Dg_FaceDataFunc : Dg_FuncBase<List<FaceData>>
    {
        internal override FuncResult<List<FaceData>> Func(VipAndSetData param)
        {
            var ret = new FuncResult<List<FaceData>>();
            // Status starts as Fail and becomes Success only once the request and parsing finish
            // without an exception. An early sign-in failure or any thrown error therefore leaves
            // it Fail with Msg set.
            ret.Status = FuncResultStatus.Fail;
            try
            {
                //获取授权信息
                if (param.FaceSettingData.DgSignData == null)
                {
                    // Sign-in runs only when nothing is cached, so later calls reuse the same
                    // keys. A failed sign-in returns at once with its message and Status still
                    // Fail.
                    var signRet = SignIn(param);
                    if (!signRet.Data)
                    {
                        ret.Msg = signRet.Msg;
                        return ret;
                    }
                }

                var url = new StringBuilder();
                url.Append(param.FaceSettingData.Url);
                url.Append("data/face/list");

                var dicHeaders = new Dictionary<string, string>();
                // The three header values all come from the cached sign-in data, which is why the
                // sign-in check has to come first.
                dicHeaders.Add("access_key", param.FaceSettingData.DgSignData.access_key);
                dicHeaders.Add("secret_key", param.FaceSettingData.DgSignData.secret_key);
                dicHeaders.Add("authkey", param.FaceSettingData.DgSignData.authkey);


                var request = new DgPostFaceList();
                // Formatting to whole seconds and parsing back drops the fractional part, so both
                // ends of the window are whole seconds. With TimeSpace 30 at 10:00:00.750, the
                // window runs from 09:59:30 to 10:00:00.
                var startDate = DateTime.Parse(DateTime.Now.AddSeconds(-param.FaceSettingData.TimeSpace).ToString("yyyy-MM-dd HH:mm:ss"));
                var endDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                request.StartTime = HttpClient.DateTimeToUNIX(startDate, HttpClient.UNIXPrecision_Ex);
                request.EndTime = HttpClient.DateTimeToUNIX(endDate, HttpClient.UNIXPrecision_Ex);
                string json = HttpClient.SerializeObject(request);

                string result = HttpClient.SendData(ModelType.DeepGlint, url.ToString(), json, dicHeaders, true, 30000, 60000);
                var dataResult = HttpClient.DeserializeObject<DgMainGet<Dg_CaptureFaces<List<DgGetFaceList>>>>(result);
                
                // When the response or its capture list is null, nothing is filled in. Status
                // still ends as Success, with Data null and Msg empty.
                if (dataResult != null && dataResult.Data.CaptureFaces != null)
                {
                    for (int i = 0; i < dataResult.Data.CaptureFaces.Count; i++)
                    {
                        if (string.IsNullOrEmpty(dataResult.Data.CaptureFaces[i].PersonID) || string.IsNullOrEmpty(dataResult.Data.CaptureFaces[i].ImageUrl))
                        {
                            dataResult.Data.CaptureFaces.Remove(dataResult.Data.CaptureFaces[i]);
                            // Stepping i back after a removal makes the loop check the element
                            // that moved into slot i. Without it, the entry right after each
                            // removed one would be skipped.
                            i--;
                        }
                    }

                    //去除list中重复的id
                    if (dataResult.Data.CaptureFaces.Count > 1)
                    {
                        // For each entry, the inner loop removes every later entry with the same
                        // PersonID, so the first occurrence survives. IDs A, B, A, C, B become A,
                        // B, C, and j-- rechecks the slot a removal just refilled.
                        for (var i = 0; i < dataResult.Data.CaptureFaces.Count; i++)
                        {
                            var faceid = dataResult.Data.CaptureFaces[i].PersonID;
                            for (int j = i + 1; j < dataResult.Data.CaptureFaces.Count; j++)
                            {
                                if (dataResult.Data.CaptureFaces[j].PersonID == faceid)
                                {
                                    dataResult.Data.CaptureFaces.Remove(dataResult.Data.CaptureFaces[j]);
                                    j--;
                                }
                            }
                        }
                    }

                    var data = new List<FaceData>();
                    // Only the first six cleaned entries are returned, in the order the platform
                    // sent them.
                    for (int i = 0; i < 6 && i < dataResult.Data.CaptureFaces.Count; i++)
                    {
                        FaceData item = new FaceData();
                        item.FaceID = dataResult.Data.CaptureFaces[i].PersonID;
                        item.PicUrl = dataResult.Data.CaptureFaces[i].ImageUrl;
                        item.Age = dataResult.Data.CaptureFaces[i].Age;
                        if (param.IsDownLoadPic)
                        {
                            try
                            {
                                // A failed download is swallowed so that one bad picture does not
                                // drop the entry. The item is still added, just without a
                                // downloaded picture.
                                item.Pic = HttpClient.DownloadPic(item.PicUrl, 30000, 60000);
                            }
                            catch
                            {

                            }
                        }
                        data.Add(item);
                        // With IsGetOne, the loop stops after the first entry, so Data holds a
                        // single item.
                        if (param.IsGetOne)
                        {
                            break;
                        }
                    }
                    ret.Data = data;
                    ret.Msg = "成功！";
                }
                ret.Status = FuncResultStatus.Success;
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the caller; the full exception goes to the
                // error log.
                ret.Msg = ex.Message;
                LogWriter.WriteErrLog("从平台获取人脸数据出错", ex);
            }
            return ret;
        }
    }
}
