namespace FaceRecognition.Model
{
    /// <summary>
    /// 接口类型（决定请求的Content-Type）
    /// </summary>
    public enum ModelType
    {
        /// <summary>
        /// 微信青蛙（Ejeton）设备，加密文本
        /// </summary>
        WeiXin,
        /// <summary>
        /// 光线猎手，JSON
        /// </summary>
        ReadSense,
        /// <summary>
        /// 表单
        /// </summary>
        FormData,
        /// <summary>
        /// 瑞为，表单
        /// </summary>
        Reconova,
        /// <summary>
        /// 深智，JSON
        /// </summary>
        DeepGlint
    }

    /// <summary>
    /// 人脸设备类型
    /// </summary>
    public enum ModelTypeNew
    {
        Ejeton,
        AliDragonfly
    }
}
