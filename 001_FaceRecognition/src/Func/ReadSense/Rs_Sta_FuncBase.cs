/*
 * Signs in to the platform for the member-side services. It reads the account, password and base
 * URL from param.FaceSettingData and stores the returned token in its RsSignData. The steps match
 * the service-settings sign-in; only where the inputs come from and where the token is kept
 * differ.
 */
using FaceRecognition.Model;
using FaceRecognition.Model.ReadSense;
using FaceRecognition.Common;
using System;
using System.Linq;
using System.Text;

namespace FaceRecognition.Func.ReadSense
{
    /// <summary>
    /// 光线猎手抽象类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    abstract class Rs_Sta_FuncBase<T> : FuncBase<T, VipAndSetData>
    {
        /// <summary>
        /// 平台登录
        /// </summary>
        /// <param name="param">平台参数</param>
        /// <returns>平台授权数据</returns>
        internal override FuncResult<bool> SignIn(VipAndSetData param)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            result.Status = FuncResultStatus.Fail;
            result.Data = false;
            try
            {
                var sb = new StringBuilder();
                // This serializes to {"admin":{"phone":...,"password":...}}. The target is Url
                // with admins/sign_in appended, so Url must end with a slash.
                sb.Append(HttpClient.SerializeObject(new { admin = new { phone = param.FaceSettingData.Acc, password = param.FaceSettingData.Pwd } }));
                var hr = HttpClient.SendData(ModelType.ReadSense, param.FaceSettingData.Url + "admins/sign_in",
                    sb.ToString(), null, true, 30000, 60000);
                var signInRes = HttpClient.DeserializeObject<SignInData>(hr);
                // A reply with no token is not treated as an error: Status becomes Success, Data
                // stays false and Msg explains. Callers must therefore check Data, not Status.
                if (signInRes == null || string.IsNullOrEmpty(signInRes.auth_token))
                {
                    result.Msg = "未获取到平台授权信息";
                }
                else
                {
                    param.FaceSettingData.RsSignData = signInRes;
                    result.Data = true;
                }
                result.Status = FuncResultStatus.Success;
            }
            catch (Exception ex)
            {
                // Exceptions leave Status Fail, and the message is chosen by matching the
                // exception text. The unauthorized text is reported as a wrong account or
                // password, and a 404 as a bad address or credentials.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("未经授权"))
                {
                    result.Msg = "平台账号或密码错误";
                }
                else if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("404"))
                {
                    result.Msg = "获取授权信息失败\r\n请检查平台地址，账号、密码是否正确";
                }
                else
                {
                    result.Msg = "获取授权信息失败";
                }
                var sb = new StringBuilder();
                sb.Append("从平台获取授权信息出错");
                LogWriter.WriteErrLog(sb.ToString(), ex);
            }
            return result;
        }
    }
}
