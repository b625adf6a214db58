/*
 * Sign-in shared by the DeepGlint functions. It posts account and password to the platform's login
 * address and, when an authkey comes back, stores the sign data in the caller's FaceSettingData
 * for later requests.
 */
using System;
using FaceRecognition.Common;
using FaceRecognition.Model;
using FaceRecognition.Model.DeepGlint;

namespace FaceRecognition.Func.DeepGlint
{
    /// <summary>
    /// 深智抽象类
    /// </summary>
    abstract class Dg_FuncBase<T> : FuncBase<T, VipAndSetData>
    {
        /// <summary>
        /// 平台登录，授权保存在FaceSettingData.DgSignData
        /// </summary>
        internal override FuncResult<bool> SignIn(VipAndSetData param)
        {
            var ret = new FuncResult<bool>();
            ret.Status = FuncResultStatus.Fail;
            ret.Data = false;
            try
            {
                var login = new DgLogin();
                login.Account = param.FaceSettingData.Acc;
                login.Password = param.FaceSettingData.Pwd;
                string result = HttpClient.SendData(ModelType.DeepGlint, param.FaceSettingData.Url + "login", HttpClient.SerializeObject(login), null, true, 30000, 60000);
                var dataResult = HttpClient.DeserializeObject<DgMainGet<DgSignData>>(result);
                // A reply with a code other than 0, or without an authkey, counts as not signed
                // in. The platform message is appended when a reply was parsed.
                if (dataResult == null || dataResult.Code != 0 || dataResult.Data == null || string.IsNullOrEmpty(dataResult.Data.authkey))
                {
                    ret.Msg = "未获取到平台授权信息" + (dataResult == null ? string.Empty : "，" + dataResult.Msg);
                }
                else
                {
                    param.FaceSettingData.DgSignData = dataResult.Data;
                    ret.Data = true;
                }
                // Success here only means the call completed; Data tells whether an authkey was
                // obtained. Only an exception leaves Status at Fail.
                ret.Status = FuncResultStatus.Success;
            }
            catch (Exception ex)
            {
                ret.Msg = "获取授权信息失败，" + ex.Message;
                LogWriter.WriteErrLog("从平台获取授权信息出错", ex);
            }
            return ret;
        }
    }
}
