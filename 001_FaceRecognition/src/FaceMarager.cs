/*
 * Static entry point for the cashier program. The two camera methods open the FrmMicroFace dialog
 * modally and hand back its result. Each platform method creates a fresh function object for
 * ReadSense, Reconova or DeepGlint and runs it with the caller's settings. The DeepGlint and
 * Reconova sign-ins store their tokens in the passed settings, and the V2 registration picture
 * path passes through a shared static dictionary.
 */
using System;
using FaceRecognition.Common;
using FaceRecognition.Func;
using FaceRecognition.Func.DeepGlint;
using FaceRecognition.Func.ReadSense;
using FaceRecognition.Func.Reconova;
using FaceRecognition.Model;
using System.Collections.Generic;

namespace FaceRecognition
{
    /// <summary>
    /// 人脸功能入口：摄像头窗口和各人脸平台的功能
    /// </summary>
    public static class FaceMarager
    {
        /// <summary>
        /// 双屏显示：摄像头画面（base64 PNG）和标志（0画面，1摄像头关闭）
        /// </summary>
        public static Action<string, int> MicroImage;

        #region 摄像头窗口
        /// <summary>
        /// 打开摄像头窗口自动识别会员，返回识别结果（FaceID为人员ID）
        /// </summary>
        public static FaceData MicroFaceRecognition(FaceSettingData setting)
        {
            // Opens the window in recognition mode; the call blocks until the window closes.
            return ShowMicroFace(setting, false);
        }

        /// <summary>
        /// 打开摄像头窗口手动抓拍登记，返回抓拍结果（PicUrl为抓拍图片GUID，用于Rs_Lig_Sta_RegisterMicro）
        /// </summary>
        public static FaceData MicroFaceRegister(FaceSettingData setting)
        {
            // Opens the same dialog in registration mode, where the cashier triggers the capture.
            return ShowMicroFace(setting, true);
        }

        /// <summary>
        /// ShowDialog blocks the calling thread until the window closes. ResultData is read before
        /// the using block disposes the form.
        /// </summary>
        private static FaceData ShowMicroFace(FaceSettingData setting, bool isReg)
        {
            using (FrmMicroFace frm = new FrmMicroFace())
            {
                frm.SettingData = setting;
                frm.Isreg = isReg;
                frm.ShowDialog();
                return frm.ResultData;
            }
        }
        #endregion

        #region 光线猎手
        /// <summary>
        /// 光线猎手：门店最近的到店人脸（持续服务）
        /// </summary>
        public static FuncResult<List<FaceData>> Rs_Con_FaceData(ServiceSettingData param)
        {
            // Every platform method builds a new function object per call, so no state is kept in
            // these objects between calls.
            return new Rs_Con_FaceDataFunc().Func(param);
        }

        /// <summary>
        /// 光麟：设备最近的到店人脸（持续服务）
        /// </summary>
        public static FuncResult<List<FaceData>> Rs_Lig_Con_FaceData(ServiceSettingData param)
        {
            return new Rs_Lig_Con_FaceDataFunc().Func(param);
        }

        /// <summary>
        /// 光麟：设备最近的到店人脸，最多6张
        /// </summary>
        public static FuncResult<List<FaceData>> Rs_Lig_Sta_FaceData(VipAndSetData param)
        {
            return new Rs_Lig_Sta_FaceDataFunc().Func(param);
        }

        /// <summary>
        /// 光线猎手：当天到店统计
        /// </summary>
        public static FuncResult<FaceTotalData> Rs_Sta_TotalData(VipAndSetData param)
        {
            return new Rs_Sta_TotalDataFunc().Func(param);
        }

        /// <summary>
        /// 光麟：按照片地址注册会员
        /// </summary>
        public static FuncResult<FaceData> Rs_Lig_Sta_Register(VipAndSetData param)
        {
            return new Rs_Lig_Sta_RegisterFunc().Func(param);
        }

        /// <summary>
        /// 光麟：用摄像头窗口登记的抓拍注册会员（VipData.PicUrl为MicroFaceRegister返回的PicUrl）
        /// </summary>
        public static FuncResult<FaceData> Rs_Lig_Sta_RegisterMicro(VipAndSetData param)
        {
            return new Rs_Lig_Sta_RegisterMicroFunc().Func(param);
        }

        /// <summary>
        /// 光麟：用猎户相机注册会员，picPath为会员照片文件
        /// </summary>
        public static FuncResult<FaceData> Rs_Lig_Sta_RegisterMicroV2(VipAndSetData param, string picPath)
        {
            // The path is stored under PicPath in the static dictionary instead of being passed
            // in, and each call overwrites the previous path.
            MicroDictionaryV2.MicroDicPath["PicPath"] = picPath;
            return new Rs_Lig_Sta_RegisterMicroFuncV2().Func(param);
        }
        #endregion

        #region 瑞为
        /// <summary>
        /// 瑞为：设备当天最后的抓拍，最多6张
        /// </summary>
        public static FuncResult<List<FaceData>> Rn_FaceData(VipAndSetData param)
        {
            return new RnFaceDataFunc().Func(param);
        }
        #endregion

        #region 深智
        /// <summary>
        /// 深智：最近的抓拍人脸，最多6张
        /// </summary>
        public static FuncResult<List<FaceData>> Dg_FaceData(VipAndSetData param)
        {
            return new Dg_FaceDataFunc().Func(param);
        }

        /// <summary>
        /// 深智：按照片地址注册会员
        /// </summary>
        public static FuncResult<FaceData> Dg_Register(VipAndSetData param)
        {
            return new Dg_RegisterFunc().Func(param);
        }
        #endregion
    }
}
