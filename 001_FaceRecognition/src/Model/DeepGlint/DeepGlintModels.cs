/*
 * Defines the request and reply shapes for a JSON face platform; they are serialized by property
 * name. Every reply is read through the generic DgMainGet envelope, whose Data type the caller
 * chooses. Registration posts a DgRegister and reads back a DgRegisterRetInfo.
 */
using System.Collections.Generic;

namespace FaceRecognition.Model.DeepGlint
{
    /// <summary>
    /// 深智应答
    /// </summary>
    public class DgMainGet<T>
    {
        /// <summary>
        /// 0成功
        /// </summary>
        public int Code { get; set; }

        public string Msg { get; set; }

        /// <summary>
        /// Stays at default(T) when the reply JSON carries no Data field, so check Code before
        /// using it.
        /// </summary>
        public T Data { get; set; }
    }

    /// <summary>
    /// 登录请求
    /// </summary>
    public class DgLogin
    {
        public string Account { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// 授权
    /// </summary>
    public class DgSignData
    {
        public string access_key { get; set; }
        public string secret_key { get; set; }
        public string authkey { get; set; }
    }

    /// <summary>
    /// 抓拍人脸列表请求（毫秒时间）
    /// </summary>
    public class DgPostFaceList
    {
        /// <summary>
        /// Both bounds are Unix milliseconds, as HttpClient.DateTimeToUNIX gives with
        /// TimePrecision.Millisecond, so a one-second window spans 1000.
        /// </summary>
        public long StartTime { get; set; }
        public long EndTime { get; set; }
    }

    /// <summary>
    /// 抓拍人脸列表
    /// </summary>
    public class Dg_CaptureFaces<T>
    {
        public T CaptureFaces { get; set; }
    }

    /// <summary>
    /// 抓拍人脸
    /// </summary>
    public class DgGetFaceList
    {
        public string PersonID { get; set; }
        public string ImageUrl { get; set; }
        public int Age { get; set; }
    }
}

namespace FaceRecognition.Model.DeepGlint.GET
{
    /// <summary>
    /// 注册应答数据
    /// </summary>
    public class DgRegisterRetInfo
    {
        public string PersonID { get; set; }
    }
}

namespace FaceRecognition.Model.DeepGlint.POST
{
    /// <summary>
    /// 注册请求
    /// </summary>
    public class DgRegister
    {
        /// <summary>
        /// 人像库
        /// </summary>
        public string RepoID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Each entry carries one image URL, registered under Name in the repository named by
        /// RepoID.
        /// </summary>
        public List<DgImagesModel> Images { get; set; }
    }

    /// <summary>
    /// 注册图片
    /// </summary>
    public class DgImagesModel
    {
        public string URL { get; set; }
    }
}
