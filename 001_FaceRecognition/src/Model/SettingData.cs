using System.IO.Ports;
using FaceRecognition.Model.DeepGlint;
using FaceRecognition.Model.ReadSense;
using FaceRecognition.Model.Reconova;

namespace FaceRecognition.Model
{
    /// <summary>
    /// 设备设置
    /// </summary>
    public class DeviceSettingData
    {
        /// <summary>
        /// 串口名，"NONE"为不用串口
        /// </summary>
        public string ComPort { get; set; }

        /// <summary>
        /// 设备地址（http://ip:8090）
        /// </summary>
        public string ipAddress { get; set; }
    }

    /// <summary>
    /// 串口参数
    /// </summary>
    public class PortData
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; } = Parity.None;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
    }

    /// <summary>
    /// 人脸平台设置
    /// </summary>
    public class FaceSettingData
    {
        /// <summary>
        /// 平台账号
        /// </summary>
        public string Acc { get; set; }

        /// <summary>
        /// 平台密码
        /// </summary>
        public string Pwd { get; set; }

        /// <summary>
        /// 平台地址
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 光麟平台地址
        /// </summary>
        public string Url2 { get; set; }

        /// <summary>
        /// 门店编号
        /// </summary>
        public string ShopId { get; set; }

        /// <summary>
        /// 设备编号
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// 取最近多少秒的人脸
        /// </summary>
        public int TimeSpace { get; set; }

        /// <summary>
        /// 会员群组
        /// </summary>
        public string VipGroupId { get; set; }

        /// <summary>
        /// AppKey
        /// </summary>
        public string FaceKey { get; set; }

        /// <summary>
        /// AppSecret
        /// </summary>
        public string FaceSecret { get; set; }

        /// <summary>
        /// 猎户相机地址（ip:端口）
        /// </summary>
        public string OrionAddress { get; set; } = "127.0.0.1:11181";

        /// <summary>
        /// 光线猎手授权
        /// </summary>
        public SignInData RsSignData { get; set; }

        /// <summary>
        /// 光麟授权
        /// </summary>
        public SignInData RsLigSignData { get; set; }

        /// <summary>
        /// 瑞为授权
        /// </summary>
        public RnSignData RnSignData { get; set; }

        /// <summary>
        /// 深智授权
        /// </summary>
        public DgSignData DgSignData { get; set; }
    }

    /// <summary>
    /// 持续服务的平台设置
    /// </summary>
    public class ServiceSettingData
    {
        public string Acc { get; set; }
        public string Pwd { get; set; }
        public string Url { get; set; }
        public string Url2 { get; set; }
        public string ShopId { get; set; }
        public string DeviceId { get; set; }
        public int TimeSpace { get; set; }

        /// <summary>
        /// 平台授权（登录后保存）
        /// </summary>
        public object OtherData { get; set; }
    }

    /// <summary>
    /// 会员信息
    /// </summary>
    public class VipData
    {
        public string VipName { get; set; }

        /// <summary>
        /// 会员照片地址（摄像头登记时为图片GUID）
        /// </summary>
        public string PicUrl { get; set; }
    }

    /// <summary>
    /// 会员和平台设置
    /// </summary>
    public class VipAndSetData
    {
        public FaceSettingData FaceSettingData { get; set; }

        public VipData VipData { get; set; }

        /// <summary>
        /// 是否下载人脸图片
        /// </summary>
        public bool IsDownLoadPic { get; set; }

        /// <summary>
        /// 是否只取一张
        /// </summary>
        public bool IsGetOne { get; set; }
    }
}
