/*
 * Fetches the latest face snapshots for one device from the platform and returns them as a list of
 * FaceData. After making sure a token is cached, it builds a form body signed with an MD5 key,
 * posts it, and parses the JSON reply. It then removes records that lack an id or a frame path and
 * drops repeated ids. Finally it converts at most the last six records, newest first, and
 * downloads each picture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using FaceRecognition.Common;
using FaceRecognition.Model;
using Newtonsoft.Json;
using FaceRecognition.Model.Reconova;

namespace FaceRecognition.Func.Reconova
{
    internal class RnFaceDataFunc : RnFuncBase<List<FaceData>>
    {
        /// <summary>
        /// Returns Success with up to six FaceData items whenever the reply could be parsed; it
        /// returns Fail with a message when sign-in fails, the reply is null, or an exception is
        /// thrown.
        /// </summary>
        internal override FuncResult<List<FaceData>> Func(VipAndSetData param)
        {
            FuncResult<List<FaceData>> result = new FuncResult<List<FaceData>>();
            result.Status = FuncResultStatus.Fail;


            try
            {
                #region 尝试登陆
                // Sign-in runs only when no token is cached; a token is cleared by the
                // unauthorized branch of the catch below, so the next call signs in again.
                if (param.FaceSettingData.RnSignData == null)
                {
                    FuncResult<bool> fr = this.SignIn(param);
                    if (!fr.Data) { result.Msg = fr.Msg; return result; }
                }
                #endregion

                #region 获得人脸
                Dictionary<string, string> dic = new Dictionary<string, string>();
                // The token is sent as the raw Authorization value, with no scheme prefix.
                dic.Add("Authorization", param.FaceSettingData.RnSignData.token);

                // 签名和请求体用同一个日期，跨零点时也一致
                string date = DateTime.Now.ToString("yyyy-MM-dd");
                // The string that gets hashed lists its fields in alphabetical name order (date,
                // equipmentno, id, password, phoneNo, type, vi), while the body below sends the
                // same values in a different order.
                StringBuilder DataStr = new StringBuilder();
                DataStr.Append("date=");
                DataStr.Append(date);
                DataStr.Append("&equipmentno=");
                DataStr.Append(param.FaceSettingData.DeviceId);
                DataStr.Append("&id=");
                DataStr.Append("1577");
                DataStr.Append("&password=");
                DataStr.Append(param.FaceSettingData.Pwd);
                DataStr.Append("&phoneNo=");
                DataStr.Append(param.FaceSettingData.Acc);
                DataStr.Append("&type=");
                DataStr.Append("1");
                DataStr.Append("&vi=00400300200");
                // Changing any value or the field order here changes the key, so the two strings
                // must carry identical values.
                string md5Str_key = HttpClient.GetMD5(DataStr.ToString());

                DataStr = new StringBuilder();
                DataStr.Append("phoneNo=");
                DataStr.Append(param.FaceSettingData.Acc);
                DataStr.Append("&password=");
                DataStr.Append(param.FaceSettingData.Pwd);
                DataStr.Append("&vi=00400300200");
                DataStr.Append("&type=");
                DataStr.Append("1");
                DataStr.Append("&equipmentno=");
                DataStr.Append(param.FaceSettingData.DeviceId);
                DataStr.Append("&date=");
                DataStr.Append(date);
                DataStr.Append("&id=");
                DataStr.Append("1577");

                DataStr.Append("&key=");
                // The hash is lowercased before it is added to the body as key.
                DataStr.Append(md5Str_key.ToLower());

                string result_faceStr = HttpClient.SendData(ModelType.Reconova, param.FaceSettingData.Url + "api/v4/snapAppAction!getSnapList.action", DataStr.ToString(), dic, true, 30000, 60000);

                RnFuncResult<List<RnDataInfo>> resultInfo = JsonConvert.DeserializeObject<RnFuncResult<List<RnDataInfo>>>(result_faceStr);
                if (resultInfo != null)
                {
                    // Removes records with an empty msgid or faceFrame; after each removal the
                    // index is stepped back so the element that moved into slot i is still
                    // checked.
                    for (int i = 0; i < resultInfo.data.Count; i++)
                    {
                        if (string.IsNullOrEmpty(resultInfo.data[i].msgid) || string.IsNullOrEmpty(resultInfo.data[i].faceFrame))
                        {
                            resultInfo.data.Remove(resultInfo.data[i]);
                            i--;
                        }
                    }

                    if (resultInfo.data.Count > 1)
                    {
                        // Keeps the first record for each msgid and removes later ones, stepping j
                        // back after each removal; for example ids A, B, A, C become A, B, C.
                        for (int i = 0; i < resultInfo.data.Count; i++)
                        {
                            string msgId = resultInfo.data[i].msgid;
                            for (int j = i + 1; j < resultInfo.data.Count; j++)
                            {
                                if (resultInfo.data[j].msgid == msgId)
                                {
                                    resultInfo.data.Remove(resultInfo.data[j]);
                                    j--;
                                }
                            }
                        }
                    }

                    #region 数据转化
                    List<FaceData> data = new List<FaceData>();
                    FaceData faceData;
                    // Walks backward from the end of the list, taking at most six records. With 10
                    // records i runs 10 down to 5 and reads indexes 9 to 4; with 3 records it
                    // reads indexes 2 to 0.
                    for (int i = resultInfo.data.Count; i > (resultInfo.data.Count - 6 < 0 ? 0 : resultInfo.data.Count - 6); i--)
                    {
                        faceData = new FaceData();
                        faceData.FaceID = resultInfo.data[i - 1].msgid;
                        // Trailing '/' characters are trimmed from the base URL, then faceFrame is
                        // appended as it is.
                        faceData.PicUrl = param.FaceSettingData.Url.TrimEnd('/') + resultInfo.data[i - 1].faceFrame;
                        try
                        {
                            // A failed download is ignored, so that entry is still added but has
                            // no Pic.
                            faceData.Pic = HttpClient.DownloadPic(faceData.PicUrl, 30000, 60000);
                        }
                        catch { }

                        data.Add(faceData);
                    }

                    result.Data = data;
                    // The platform's message is passed on even when the request succeeds.
                    result.Msg = resultInfo.message;
                    #endregion
                }
                else
                {
                    result.Msg = "未收到返回数据";
                }
                // Success only when a reply came back; a null reply stays Fail with Data left null.
                result.Status = resultInfo != null ? FuncResultStatus.Success : FuncResultStatus.Fail;
                #endregion
            }
            catch (Exception err)
            {
                if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("未经授权"))
                {
                    // An unauthorized error drops the cached token (see the comment below), and
                    // the message tells the user the authorization code is wrong.
                    result.Msg = "平台授权码错误";
                    // 令牌已失效：清掉，下一次重新登录
                    param.FaceSettingData.RnSignData = null;
                }
                else if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("404"))
                    result.Msg = "获取人脸数据失败\r\n请检查硬件编号是否正确";
                else
                    result.Msg = "获取人脸数据失败";
                LogWriter.WriteErrLog("从平台获取人脸数据出错", err);
            }

            return result;
        }
    }
}
