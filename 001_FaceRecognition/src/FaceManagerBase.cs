/*
 * Abstract base for the face devices the cashier program drives. The host supplies init and
 * setting data through the handler properties, and each device implements the abstract operations
 * and reports through the shared static callback. ReSetSettingData turns the loaded settings into
 * FSettingData and PortData, which Open then uses for the long-lived sPort. SendSerialData instead
 * opens a short-lived port of its own for one request and reply. Operations a device lacks fall
 * back to virtual methods that return a failed result naming the device.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using FaceRecognition.Common;
using FaceRecognition.Model;
using FaceRecognition.Model.WXFrog;

namespace FaceRecognition
{
    /// <summary>
    /// 人脸设备基类：收银程序通过它驱动设备
    /// </summary>
    public abstract class FaceManagerBase
    {
        /// <summary>
        /// 读取初始化参数：传入参数名，返回参数名和值
        /// </summary>
        public Func<List<string>, Dictionary<string, string>> LoadInitDataHandler { get; set; }

        /// <summary>
        /// 读取设置：传入设置名，返回设置名和值
        /// </summary>
        public Func<List<string>, Dictionary<string, string>> LoadSettingHandler { get; set; }

        /// <summary>
        /// 保存设置
        /// </summary>
        public Action<Dictionary<string, string>> SaveSettingHandler { get; set; }

        /// <summary>
        /// 设备识别到openId、付款码、支付宝uid或手机号时回调
        /// </summary>
        public static Action<object> OpenIdOrFaceCodeHandler { get; set; }

        /// <summary>
        /// 设备设置
        /// </summary>
        public DeviceSettingData FSettingData { get; set; }

        /// <summary>
        /// 串口参数
        /// </summary>
        public PortData PortData { get; set; }

        /// <summary>
        /// 串口
        /// </summary>
        protected SerialPort sPort;

        /// <summary>
        /// 设备名称
        /// </summary>
        public abstract string FaceDeviceName { get; }

        /// <summary>
        /// 设备类型
        /// </summary>
        public abstract ModelTypeNew FaceDeviceType { get; }

        /// <summary>
        /// 初始化设备
        /// </summary>
        public abstract MainRefMsg<ServerRefModel> Init();

        /// <summary>
        /// 会员查询
        /// </summary>
        public abstract MainRefMsg<ServerRefModel> VipQuery();

        /// <summary>
        /// 清理数据
        /// </summary>
        public abstract MainRefMsg<string> ClearData();

        /// <summary>
        /// 提交销售明细
        /// </summary>
        public abstract MainRefMsg<string> ItemCommit(FrogModelMain<FrogItemData> Data);

        /// <summary>
        /// 会员识别
        /// </summary>
        public abstract MainRefMsg<string> VipIdentify(string channel = "");

        /// <summary>
        /// 提交会员信息
        /// </summary>
        public abstract MainRefMsg<string> VipCommit(VipCommitModel CommitModel);

        /// <summary>
        /// 刷脸支付
        /// </summary>
        public abstract MainRefMsg<string> PayIdentity(int PayMode = 1, string channel = "");

        /// <summary>
        /// 刷脸支付查询
        /// </summary>
        public abstract MainRefMsg<string> PayQuery();

        /// <summary>
        /// 会员充值
        /// </summary>
        public abstract MainRefMsg<string> VipCharge(FrogChargeInfo Data);

        /// <summary>
        /// 清会员
        /// </summary>
        public abstract MainRefMsg<string> ClearVipData();

        /// <summary>
        /// 清明细
        /// </summary>
        public abstract MainRefMsg<string> ClearListData();

        /// <summary>
        /// 刷脸按钮置灰
        /// </summary>
        public abstract MainRefMsg<string> FaceDisable();

        /// <summary>
        /// 提交优惠券
        /// </summary>
        public abstract MainRefMsg<string> CouponsCommit(CouponsCommitModel CommitModel);

        /// <summary>
        /// 升级设备APK
        /// </summary>
        public abstract void UpdateAPK(string Path, string ApkVersion);

        /// <summary>
        /// 重新读取设置（串口），返回设备地址
        /// </summary>
        public virtual string ReSetSettingData()
        {
            // Without a settings handler nothing is read, and the current FSettingData and
            // PortData stay as they were.
            if (LoadSettingHandler == null)
            {
                return string.Empty;
            }
            // The handler is asked for the names from FaceInitInfo.GetSettingParamName, but only
            // the ComPort and ipAddress entries of its answer are used here.
            var dirSet = LoadSettingHandler(FaceInitInfo.GetSettingParamName());
            var set = new DeviceSettingData();
            // PortData is replaced on every read through the handler, so earlier port values are
            // discarded even when no ComPort is given.
            this.PortData = new PortData();
            string comPort = string.Empty;
            string ip = string.Empty;
            if (dirSet != null)
            {
                // TryGetValue sets the out value to null when the key is missing, so comPort and
                // ip can be null here despite their empty-string start.
                dirSet.TryGetValue("ComPort", out comPort);
                dirSet.TryGetValue("ipAddress", out ip);
            }
            if (!string.IsNullOrWhiteSpace(comPort))
            {
                set.ComPort = comPort;
                this.PortData.PortName = comPort;
            }
            else
            {
                // NONE marks a device without a serial port, and PortData.PortName is then left
                // unset.
                set.ComPort = "NONE";
            }
            set.ipAddress = ip ?? string.Empty;
            FSettingData = set;
            return set.ipAddress;
        }

        /// <summary>
        /// 重置付款码（设备不支持时返回失败）
        /// </summary>
        public virtual MainRefMsg<string> FaceCodeClean()
        {
            return NotSupported("重置付款码");
        }

        /// <summary>
        /// 开启查询手机号（设备不支持时返回失败）
        /// </summary>
        public virtual MainRefMsg<string> PhoneQueryOpen()
        {
            return NotSupported("查询手机号");
        }

        /// <summary>
        /// 取消查询手机号（设备不支持时返回失败）
        /// </summary>
        public virtual MainRefMsg<string> PhoneQueryClose()
        {
            return NotSupported("取消查询手机号");
        }

        /// <summary>
        /// 向串口发送数据并等待应答（最多10秒），超时返回"TIMEOUT"
        /// </summary>
        public virtual string SendSerialData(string data, string portName, Int32 baudRate, Parity parity, Int32 dataBits, StopBits stopBits)
        {
            // Uses its own port for this one exchange, independent of sPort, and closes it on
            // return. Open throws if the port is absent or already in use.
            using (SerialPort port = new SerialPort(portName, baudRate, parity, dataBits, stopBits))
            {
                port.Open();
                byte[] writeData = System.Text.Encoding.UTF8.GetBytes(data);
                port.Write(writeData, 0, writeData.Length);
                // Polls once a second for up to ten seconds and returns the first non-blank read
                // with NUL characters removed. Anything that arrives after that read is not
                // collected.
                for (int i = 0; i < 10; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    string getStr = port.ReadExisting().Replace("\0", string.Empty);
                    if (!string.IsNullOrWhiteSpace(getStr))
                    {
                        LogWriter.WriteLog("串口响应数据：" + getStr, false);
                        return getStr;
                    }
                }
            }
            // Reached only after ten empty polls, so roughly ten seconds after the write.
            return "TIMEOUT";
        }

        /// <summary>
        /// 按PortData打开串口
        /// </summary>
        public void Open()
        {
            // An already open port is closed first, so reopening with new PortData does not leave
            // the old handle open.
            if (sPort != null && sPort.IsOpen)
            {
                sPort.Close();
            }
            // PortData must be filled in first, for example by ReSetSettingData with a ComPort
            // setting.
            sPort = new SerialPort(PortData.PortName, PortData.BaudRate, PortData.Parity, PortData.DataBits, PortData.StopBits);
            sPort.Open();
        }

        private MainRefMsg<string> NotSupported(string operation)
        {
            var result = new MainRefMsg<string>();
            result.status = false;
            // The reason goes into MsgData with status false: FaceDeviceName, then 设备不支持, then the
            // operation name passed by the calling virtual method.
            result.MsgData = FaceDeviceName + "设备不支持" + operation;
            return result;
        }
    }
}
