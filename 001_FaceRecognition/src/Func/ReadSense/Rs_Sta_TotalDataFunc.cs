/*
 * Builds one day's visitor statistics for a shop from the platform's events API and returns them
 * as a FaceTotalData. It first makes sure a sign-in token is cached on the settings, then runs
 * four request stages in a fixed order: the day's total entry count, counts for each two-hour slot
 * reached so far, the age grouping and the gender grouping. Every request reuses the same bearer
 * header, shop id and base URL, and each reply is parsed into a local value. A final step combines
 * those locals into the result only when no stage failed, and only that step switches Status to
 * Success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using FaceRecognition.Model;
using FaceRecognition.Model.ReadSense;
using FaceRecognition.Common;

namespace FaceRecognition.Func.ReadSense
{
    /// <summary>
    /// Builds today's visitor summary for one shop: total entries, entries per two-hour slot, age
    /// split and gender split. Each stage runs only while stagesOk is still true, so the first failure
    /// skips the rest and leaves Status at Fail with that stage's message.
    /// </summary>
    internal class Rs_Sta_TotalDataFunc : Rs_Sta_FuncBase<FaceTotalData>
    {
        /// <summary>
        /// Takes the settings in param.FaceSettingData (Url, ShopId and the cached RsSignData) and
        /// returns Success with the filled FaceTotalData, or Fail with a user-facing Msg taken from
        /// the first failing step.
        /// </summary>
        internal override FuncResult<FaceTotalData> Func(VipAndSetData param)
        {
            FuncResult<FaceTotalData> result = new FuncResult<FaceTotalData>();
            // Status starts as Fail and is changed in one place, after the final step has finished
            // building the data, so every early return or caught exception leaves it at Fail.
            result.Status = FuncResultStatus.Fail;

            try
            {
                #region 尝试登陆
                // Sign-in runs only when no token is cached; a cached token is reused across calls
                // until an unauthorized error in the total-count stage clears it, which makes the
                // next call sign in again.
                if (param.FaceSettingData.RsSignData == null)
                {
                    FuncResult<bool> fr = this.SignIn(param);
                    // When sign-in reports false its message is passed straight through and none
                    // of the requests are sent.
                    if (!fr.Data) { result.Msg = fr.Msg; return result; }
                }
                #endregion

                #region 平台到访总人数统计
                Dictionary<string, string> dic = new Dictionary<string, string>();
                // This one header dictionary is passed to every request below, so all stages use
                // the same token.
                dic.Add("authorization", "Bearer " + param.FaceSettingData.RsSignData.auth_token);

                // A null shop id becomes an empty string, so each query still ends with
                // "&shop_id=" and no value.
                string shopId = param.FaceSettingData.ShopId ?? "";
                string url = param.FaceSettingData.Url;
                bool stagesOk = true;
                long PeopleTotal = 0;//平台到访总人数统计	
                string temp;
                StringBuilder sb;
                try
                {
                    sb = new StringBuilder();
                    sb.Append(url + "company/events?return_by=count&event_type=in&from_date=");
                    // The day's bounds come from formatting DateTime.Now as a date with a fixed
                    // time and parsing it back, which drops the current time: this gives today's
                    // 00:00:00 and, on the next step, 23:59:59, both converted with
                    // HttpClient.UNIXPrecision.
                    sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 00:00:00")), HttpClient.UNIXPrecision).ToString());
                    sb.Append("&to_date=");
                    sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 23:59:59")), HttpClient.UNIXPrecision).ToString());
                    sb.Append("&shop_id=");
                    sb.Append(shopId);
                    temp = HttpClient.SendData(ModelType.ReadSense, sb.ToString(), string.Empty, dic, false, 30000, 60000);
                    // The reply body is read as a bare number through SISString.TryLong, with 0 as
                    // the fallback argument.
                    PeopleTotal = SISString.TryLong(temp, 0);
                }
                catch (Exception err)
                {
                    // Setting the flag to false makes the hour, age, gender and final steps all
                    // skip, so this stage's message is the one returned.
                    stagesOk = false;
                    LogWriter.WriteErrLog("获取总人数数据出错", err);
                    // Errors are sorted by their message text: one containing "未经授权"
                    // (unauthorized) reports a bad authorization code, one containing "404" asks
                    // the user to check the address, account, password and shop number, and
                    // anything else gets a stage-specific message.
                    if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("未经授权"))
                    {
                        result.Msg = "平台授权码错误";
                        // 令牌已失效：清掉，下一次重新登录
                        param.FaceSettingData.RsSignData = null;
                    }
                    else if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("404"))
                        result.Msg = "获取统计数据失败\r\n请检查请求地址,账号、密码、门店编号是否正确";
                    else
                        result.Msg = "获取总人数数据失败";
                }
                #endregion

                #region 人数时段分布数据
                // Created before the check so that any slot never queried keeps its default value
                // in the returned data.
                HoursData hoursData = new HoursData();
                if (stagesOk)
                {
                    try
                    {
                        // Only the Hour of this value is used below, to decide which two-hour
                        // slots of today have already started.
                        DateTime dt_now = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        sb = new StringBuilder();
                        sb.Append(url + "company/events?return_by=count&event_type=in&from_date=");
                        // Keeps the shared query prefix so that each slot only needs to append its
                        // own from_date value, to_date and shop_id.
                        string strUrl = sb.ToString();

                        #region
                        // Hour is never below 0, so the 00:00–01:59:59 slot is always requested.
                        // At 09:30 Hour is 9, so the slots starting at 0, 2, 4, 6 and 8 are
                        // requested (five calls) and those from 10 onward are skipped; the 8 slot
                        // still asks for the full range up to 09:59:59.
                        if (dt_now.Hour >= 0)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 00:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 01:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            // Each slot is a separate request; if one throws, the later slots are
                            // not requested and the whole stage counts as failed, even if earlier
                            // slots were already filled.
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.zero = SISString.TryLong(temp, 0);
                        }

                        if (dt_now.Hour >= 2)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 02:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 03:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            // Each slot stores its count in the matching HoursData field, named
                            // after the slot's starting hour.
                            hoursData.two = SISString.TryLong(temp, 0);
                        }

                        if (dt_now.Hour >= 4)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 04:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 05:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.four = SISString.TryLong(temp, 0);
                        }

                        if (dt_now.Hour >= 6)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 06:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 07:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.six = SISString.TryLong(temp, 0);
                        }

                        if (dt_now.Hour >= 8)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 08:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 09:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.eight = SISString.TryLong(temp, 0);
                        }

                        if (dt_now.Hour >= 10)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 10:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 11:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.ten = SISString.TryLong(temp, 0);
                        }

                        // From this slot on, requests are made only in the afternoon and evening;
                        // a morning call stops after the 10:00–11:59:59 slot.
                        if (dt_now.Hour >= 12)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 12:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 13:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.twelve = SISString.TryLong(temp, 0);
                        }

                        if (dt_now.Hour >= 14)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 14:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 15:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.fourteen = SISString.TryLong(temp, 0);
                        }

                        if (dt_now.Hour >= 16)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 16:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 17:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.sixteen = SISString.TryLong(temp, 0);
                        }

                        if (dt_now.Hour >= 18)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 18:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 19:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.eighteen = SISString.TryLong(temp, 0);
                        }

                        if (dt_now.Hour >= 20)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 20:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 21:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.twenty = SISString.TryLong(temp, 0);
                        }

                        // The last slot ends at 23:59:59, the same bound used for the whole-day
                        // total, so the twelve slots together cover the same day as the total
                        // count.
                        if (dt_now.Hour >= 22)
                        {
                            sb = new StringBuilder();
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 22:00:00")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&to_date=");
                            sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 23:59:59")), HttpClient.UNIXPrecision).ToString());
                            sb.Append("&shop_id=");
                            sb.Append(shopId);
                            temp = HttpClient.SendData(ModelType.ReadSense, strUrl + sb.ToString(), string.Empty, dic, false, 30000, 60000);
                            hoursData.twenty_two = SISString.TryLong(temp, 0);
                        }
                        #endregion
                    }
                    catch (Exception err)
                    {
                        // A failure here has the same effects as in the total stage, except that
                        // the cached token is not cleared.
                        stagesOk = false;
                        LogWriter.WriteErrLog("获取人数时段分布数据出错", err);
                        if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("未经授权"))
                            result.Msg = "平台授权码错误";
                        else if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("404"))
                            result.Msg = "获取统计数据失败\r\n请检查请求地址,账号、密码、门店编号是否正确";
                        else
                            result.Msg = "获取人数时段分布数据失败";
                    }
                }
                #endregion

                #region 年龄分部数据
                // Stays null unless a non-empty reply is parsed.
                List<AgeData> AgeDataList = null;
                if (stagesOk)
                {
                    try
                    {
                        sb = new StringBuilder();
                        // This stage and the gender stage use group_by in place of
                        // return_by=count, so the reply is JSON instead of a bare number.
                        sb.Append(url + "company/events?group_by=age&event_type=in&from_date=");
                        sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 00:00:00")), HttpClient.UNIXPrecision).ToString());
                        sb.Append("&to_date=");
                        sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 23:59:59")), HttpClient.UNIXPrecision).ToString());
                        sb.Append("&shop_id=");
                        sb.Append(shopId);
                        temp = HttpClient.SendData(ModelType.ReadSense, sb.ToString(), string.Empty, dic, false, 30000, 60000);
                        // The age reply is read as a JSON array of AgeData; an empty body skips
                        // parsing and leaves the list null.
                        if (!string.IsNullOrEmpty(temp))
                            AgeDataList = HttpClient.DeserializeObject<List<AgeData>>(temp);
                    }
                    catch (Exception err)
                    {
                        stagesOk = false;
                        LogWriter.WriteErrLog("获取年龄分部数据出错", err);
                        if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("未经授权"))
                            result.Msg = "平台授权码错误";
                        else if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("404"))
                            result.Msg = "获取统计数据失败\r\n请检查请求地址,账号、密码、门店编号是否正确";
                        else
                            result.Msg = "获取年龄分部数据失败";
                    }
                }
                #endregion

                #region 性别分部数据
                // The local shares its type's name; the gender reply is one JSON object, not a
                // list.
                SexData SexData = null;
                if (stagesOk)
                {
                    try
                    {
                        sb = new StringBuilder();
                        sb.Append(url + "company/events?group_by=gender&event_type=in&from_date=");
                        sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 00:00:00")), HttpClient.UNIXPrecision).ToString());
                        sb.Append("&to_date=");
                        sb.Append(HttpClient.DateTimeToUNIX(DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 23:59:59")), HttpClient.UNIXPrecision).ToString());
                        sb.Append("&shop_id=");
                        sb.Append(shopId);
                        temp = HttpClient.SendData(ModelType.ReadSense, sb.ToString(), string.Empty, dic, false, 30000, 60000);
                        // An empty body leaves SexData null, just as for the age list.
                        if (!string.IsNullOrEmpty(temp))
                            SexData = HttpClient.DeserializeObject<SexData>(temp);
                    }
                    catch (Exception err)
                    {
                        stagesOk = false;
                        LogWriter.WriteErrLog("获取性别分部数据出错", err);
                        if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("未经授权"))
                            result.Msg = "平台授权码错误";
                        else if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("404"))
                            result.Msg = "获取统计数据失败\r\n请检查请求地址,账号、密码、门店编号是否正确";
                        else
                            result.Msg = "获取性别分部数据失败";
                    }
                }
                #endregion

                #region 回调
                // Runs only when all four stages succeeded, and combines their locals into one
                // FaceTotalData.
                if (stagesOk)
                {
                    try
                    {
                        FaceTotalData FaceTotalData = new FaceTotalData();
                        FaceTotalData.PeopleTotal = PeopleTotal;
                        FaceTotalData.FaceHoursData = hoursData;

                        List<FaceAgeData> FaceAgeDataList = new List<FaceAgeData>();
                        // Each AgeData is cast to FaceAgeData one by one and added in the order
                        // the platform returned them.
                        for (int i = 0; i < AgeDataList.Count; i++)
                        {
                            FaceAgeDataList.Add((FaceAgeData)AgeDataList[i]);
                        }
                        FaceTotalData.FaceAgeDataList = FaceAgeDataList;

                        // Faces the platform reports as no_face are added into unknown on the
                        // parsed object before it is handed out, so the caller sees one combined
                        // unknown count; for example unknown 3 and no_face 2 give 5. The no_face
                        // field itself is left as it was.
                        SexData.unknown = SexData.unknown + SexData.no_face;
                        FaceTotalData.FaceSexData = SexData;

                        // Data is set only here, so a failed result carries Data at its default.
                        result.Data = FaceTotalData;

                        result.Status = FuncResultStatus.Success;
                    }
                    catch (Exception err)
                    {
                        // Any exception while building the result gives a generic message and
                        // leaves Status at Fail.
                        result.Msg = "获取统计数据失败";
                        LogWriter.WriteErrLog("获取统计数据方法调用回调委托出错", err);
                    }
                }
                #endregion
            }
            catch (Exception err)
            {
                // This outer handler catches what the stage handlers do not, such as a failure in
                // SignIn or in building the header. Its 404 message points to the hardware number
                // instead of the shop settings.
                if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("未经授权"))
                    result.Msg = "平台授权码错误";
                else if (!String.IsNullOrEmpty(err.Message) && err.Message.Contains("404"))
                    result.Msg = "获取统计数据失败\r\n请检查硬件编号是否正确";
                else
                    result.Msg = "获取统计数据失败";
                LogWriter.WriteErrLog("从平台获取统计数据出错", err);
            }

            // Returned on every path that does not exit early after sign-in; Msg holds the first
            // failure, or is left unset on success.
            return result;
        }
    }
}
