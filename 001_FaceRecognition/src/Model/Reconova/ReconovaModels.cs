namespace FaceRecognition.Model.Reconova
{
    /// <summary>
    /// 瑞为应答
    /// </summary>
    public class RnFuncResult<T>
    {
        /// <summary>
        /// 0成功
        /// </summary>
        public int code { get; set; }

        public string message { get; set; }

        public T data { get; set; }
    }

    /// <summary>
    /// 登录应答数据
    /// </summary>
    public class RnSignData
    {
        public string token { get; set; }
    }

    /// <summary>
    /// 抓拍
    /// </summary>
    public class RnDataInfo
    {
        public string msgid { get; set; }

        /// <summary>
        /// 人脸图片路径
        /// </summary>
        public string faceFrame { get; set; }
    }
}
