/*
 * Sign-in shared by the Reconova functions. It builds a signed form string from the password, the
 * phone number and a fixed vi value, and posts it to the login action. When a token comes back,
 * the sign data is stored in the caller's FaceSettingData for later requests.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FaceRecognition.Common;
using FaceRecognition.Model;
using FaceRecognition.Model.Reconova;

namespace FaceRecognition.Func.Reconova
{
    /// <summary>
    /// 瑞为抽象类
    /// </summary>
    abstract class RnFuncBase<T> : FuncBase<T, VipAndSetData>
    {
        /// <summary>
        /// 平台登录，token保存在FaceSettingData.RnSignData
        /// </summary>
        internal override FuncResult<bool> SignIn(VipAndSetData param)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            result.Status = FuncResultStatus.Fail;
            result.Data = false;
            try
            {
                // 签名：按参数名排序的参数串的MD5
                StringBuilder DataStr = new StringBuilder();
                DataStr.Append("password=");
                DataStr.Append(param.FaceSettingData.Pwd);
                DataStr.Append("&phoneNo=");
                DataStr.Append(param.FaceSettingData.Acc);
                DataStr.Append("&vi=00400300200");
                // Only password, phoneNo and vi are hashed. The lowercase digest is appended
                // afterwards as key, so the key itself is not part of the hashed text.
                string md5Str_key = HttpClient.GetMD5(DataStr.ToString());
                DataStr.Append("&key=");
                DataStr.Append(md5Str_key.ToLower());

                // The posted body is the whole string,
                // password=…&phoneNo=…&vi=00400300200&key=digest, with the values inserted as they
                // are and not URL-encoded.
                string hr = HttpClient.SendData(ModelType.Reconova, param.FaceSettingData.Url + "api/v4/userAppAction!login.action", DataStr.ToString(), null, true, 30000, 60000);
                var signInRes = HttpClient.DeserializeObject<RnFuncResult<RnSignData>>(hr);
                if (signInRes == null || signInRes.code != 0 || signInRes.data == null || string.IsNullOrEmpty(signInRes.data.token))
                {
                    result.Msg = "未获取到平台授权信息" + (signInRes == null ? string.Empty : "，" + signInRes.message);
                }
                else
                {
                    param.FaceSettingData.RnSignData = signInRes.data;
                    result.Data = true;
                }
                // A readable reply with a nonzero code or an empty token still ends as Success
                // with Data false; only an exception leaves Status at Fail.
                result.Status = FuncResultStatus.Success;
            }
            catch (Exception ex)
            {
                // The exception text picks the message: 未经授权 means a wrong account or password,
                // 404 points at the platform address, and anything else gets a generic message.
                // Status stays Fail in all three cases.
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
                LogWriter.WriteErrLog("从平台获取授权信息出错", ex);
            }
            return result;
        }
    }
}
