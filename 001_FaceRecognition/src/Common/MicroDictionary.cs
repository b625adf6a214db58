/*
 * Process-wide static caches shared by the camera recognition and registration code: captured face
 * images and capture times keyed by picture GUID, and the picture path used by V2 registration.
 */
using System.Collections.Generic;
using Emgu.CV;

namespace FaceRecognition.Common
{
    /// <summary>
    /// 摄像头识别时缓存的抓拍：MicroDicMat以图片GUID为键存人脸图，MicroDicCap存抓拍时间（capture_at）
    /// </summary>
    internal static class MicroDictionary
    {
        public static Dictionary<string, Mat> MicroDicMat = new Dictionary<string, Mat>();

        public static Dictionary<string, string> MicroDicCap = new Dictionary<string, string>();
    }

    /// <summary>
    /// 小机版V2注册用的图片路径（PicPath）
    /// </summary>
    internal static class MicroDictionaryV2
    {
        public static Dictionary<string, string> MicroDicPath = new Dictionary<string, string>();
    }
}
