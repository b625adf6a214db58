/*
 * Registers a member with the platform by posting the member's picture URL to register/add, after
 * making sure sign-in data is cached in param.FaceSettingData. A returned person ID becomes the
 * FaceID of a new FaceData that keeps the caller's own picture URL. A missing response, an empty
 * ID or an exception leaves Status Fail with a message explaining which case occurred.
 */
using FaceRecognition.Common;
using FaceRecognition.Model;
using FaceRecognition.Model.DeepGlint;
using FaceRecognition.Model.DeepGlint.GET;
using FaceRecognition.Model.DeepGlint.POST;
using System;
using System.Collections.Generic;
using System.Text;

namespace FaceRecognition.Func.DeepGlint
{
    /// <summary>
    /// 注册会员
    /// 深智
    /// </summary>
    class Dg_RegisterFunc : Dg_FuncBase<FaceData>
    {
        internal override FuncResult<FaceData> Func(VipAndSetData param)
        {
            var ret = new FuncResult<FaceData>();
            ret.Status = FuncResultStatus.Fail;
            try
            {
                //获取授权信息
                if (param.FaceSettingData.DgSignData == null)
                {
                    // Sign-in only runs when nothing is cached, and a failure returns SignIn's
                    // message at once.
                    var signRet = SignIn(param);
                    if (!signRet.Data)
                    {
                        ret.Msg = signRet.Msg;
                        return ret;
                    }
                }

                // The request carries a single image, the member's PicUrl. The repository ID comes
                // from the configured DeviceId, and the name is fixed text rather than the
                // member's name.
                List<DgImagesModel> images = new List<DgImagesModel>();
                DgImagesModel image = new DgImagesModel();
                image.URL = param.VipData.PicUrl;
                images.Add(image);
                var reg = new DgRegister();
                reg.RepoID = param.FaceSettingData.DeviceId;
                reg.Name = "示例商户";
                reg.Images = images;
                string json = HttpClient.SerializeObject(reg);

                var dicHeaders = new Dictionary<string, string>();
                // These headers read DgSignData, which the check above guarantees is present by
                // this point.
                dicHeaders.Add("access_key", param.FaceSettingData.DgSignData.access_key);
                dicHeaders.Add("secret_key", param.FaceSettingData.DgSignData.secret_key);
                dicHeaders.Add("authkey", param.FaceSettingData.DgSignData.authkey);
                StringBuilder url = new StringBuilder();
                url.Append(param.FaceSettingData.Url);
                url.Append("register/add");

                string result = HttpClient.SendData(ModelType.DeepGlint, url.ToString(), json, dicHeaders, true, 30000, 60000);
                var dataResult = HttpClient.DeserializeObject<DgMainGet<DgRegisterRetInfo>>(result);
                if (dataResult != null)
                {
                    // Registration counts as successful only when the platform returns a non-empty
                    // PersonID. Age is set to 0 here rather than read from the response.
                    if (dataResult != null && !string.IsNullOrEmpty(dataResult.Data.PersonID))
                    {
                        var getData = new FaceData();
                        getData.FaceID = dataResult.Data.PersonID;
                        getData.PicUrl = param.VipData.PicUrl;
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
                    // A null parse result is reported separately from a response that lacks a
                    // person ID.
                    ret.Msg = "未收到返回数据";
                }
            }
            catch (Exception ex)
            {
                // The exception text is appended to a fixed failure prefix so the caller sees
                // both.
                ret.Msg = "注册会员失败，" + ex.Message;
                LogWriter.WriteErrLog("注册会员出错", ex);
            }
            return ret;
        }
    }
}
