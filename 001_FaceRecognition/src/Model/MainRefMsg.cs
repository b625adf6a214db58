namespace FaceRecognition.Model
{
    /// <summary>
    /// 设备方法的返回
    /// </summary>
    public class MainRefMsg<T>
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool status { get; set; }

        /// <summary>
        /// 提示信息
        /// </summary>
        public string Msg { get; set; }

        /// <summary>
        /// 返回数据（字符串时为错误信息）
        /// </summary>
        public T MsgData { get; set; }

        /// <summary>
        /// 支付宝uid或付款码
        /// </summary>
        public string UidOrFaceCode { get; set; }
    }

    /// <summary>
    /// 设备（青蛙）应答
    /// </summary>
    public class ServerRefModel
    {
        /// <summary>
        /// "0"成功，"1"处理中，其它失败
        /// </summary>
        public string code { get; set; }

        public string message { get; set; }

        /// <summary>
        /// 设备上的APK版本
        /// </summary>
        public string app_version { get; set; }

        public string openId { get; set; }

        public string subOpenId { get; set; }

        /// <summary>
        /// 刷脸付款码
        /// </summary>
        public string face_code { get; set; }
    }
}
