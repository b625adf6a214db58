/*
 * Drives a face-recognition payment device for a point-of-sale client by sending it AES-encrypted
 * JSON requests over HTTP and reading encrypted JSON replies whose code "0" means success.
 * ReSetSettingData loads the device's serial port and HTTP base address into FSettingData. Init
 * sends the merchant settings to the device, and every later request method builds its URL from
 * that same FSettingData.ipAddress. VipIdentify and PayIdentity set the static _queryIng flag and
 * start a background poller that reports the openId or face code through OpenIdOrFaceCodeHandler.
 * The clear methods lower that flag, which stops the poller. Most request methods reload the
 * settings in the background when a request throws.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Xml;
using System.Drawing;
using Ionic.Zip;
using FaceRecognition.Model;
using FaceRecognition.Common;
using FaceRecognition.Model.WXFrog;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Text;
using System.Windows.Forms;
namespace FaceRecognition
{
    /// <summary>
    /// Device driver for the model reported as "Ejeton". It shares its initialisation data, cipher
    /// key and polling flag through static fields, so all instances see the same values.
    /// </summary>
    public class FaceManagerEjeton : FaceManagerBase
    {
        /// <summary>
        /// 初始化信息
        /// </summary>
        internal static FaceInitInfo InitInfo
        {
            // Backed by the static _initInfo, which Init assigns. A later Init with no usable
            // values leaves the previous value in place.
            get
            {
                return _initInfo;
            }
            set
            {
                _initInfo = value;
            }
        }

        /// <summary>
        /// Backed by the same static flag that the polling loops test on every pass. Setting it to
        /// false from outside ends QueryOpenId or QueryFaceCode at the next check of the loop
        /// condition.
        /// </summary>
        public static bool QueryIng
        {
            get
            {
                return _queryIng;
            }
            set
            {
                _queryIng = value;
            }
        }

        public override string FaceDeviceName
        {
            get { return "Ejeton"; }
        }

        public override ModelTypeNew FaceDeviceType
        {
            get { return ModelTypeNew.Ejeton; }
        }

        /// <summary>
        /// Rebuilds FSettingData and PortData from the stored settings and returns the raw device
        /// host, not the full URL. Request methods start it in the background after a failure so
        /// that the next call uses freshly loaded values.
        /// </summary>
        public override string ReSetSettingData()
        {
            // With no settings handler nothing is reloaded, FSettingData keeps its previous value
            // and the result is an empty string.
            if (LoadSettingHandler != null)
            {
                List<string> values = FaceInitInfo.GetSettingParamName();
                // The handler receives the list of setting names and returns name/value pairs.
                // Only the "ComPort" and "ipAddress" entries are read here.
                var dirSet = LoadSettingHandler(values);
                var wxSet = new DeviceSettingData();
                // PortData is replaced on every call, so a missing ComPort leaves a fresh PortData
                // with no port name rather than the old one.
                this.PortData = new PortData();
                string comPort = string.Empty;
                dirSet.TryGetValue("ComPort", out comPort);
                // TryGetValue leaves comPort null when the key is absent, and IsNullOrWhiteSpace
                // treats null, empty and blank values the same way.
                if (!string.IsNullOrWhiteSpace(comPort))
                {
                    wxSet.ComPort = comPort;
                    this.PortData.PortName = comPort;
                }
                else
                {
                    // "NONE" is the marker that WatchSerialData checks before it touches the
                    // serial port.
                    wxSet.ComPort = "NONE";
                }

                string ip = string.Empty;
                dirSet.TryGetValue("ipAddress", out ip);
                if (!string.IsNullOrWhiteSpace(ip))
                {
                    wxSet.ipAddress = "http://" + ip + ":8090";
                }
                else
                {
                    wxSet.ipAddress = string.Empty;
                }
                FSettingData = wxSet;
                // Returns the host exactly as stored, without the scheme or port, or null when the
                // key is missing.
                return ip;
            }

            // Reached only when LoadSettingHandler is null.
            return string.Empty;
        }

        /// <summary>
        /// Loads the initialisation values, refreshes the device address and posts the non-blank
        /// values to "/sys/init". On success it starts an APK version check in the background. The
        /// caller gets status true only when the device answers with code "0", and the decoded
        /// reply is stored in MsgData even when its code is not "0".
        /// </summary>
        public override MainRefMsg<ServerRefModel> Init()
        {
            MainRefMsg<ServerRefModel> mainRef = new MainRefMsg<ServerRefModel>();
            // This early return happens before status is set to false, so the result carries only
            // the message.
            if (LoadInitDataHandler == null)
            {
                mainRef.Msg = "初始化委托未实现！";
                return mainRef;
            }
            // The names come from FaceInitInfo, so the handler knows which stored values to
            // return.
            List<string> values = FaceInitInfo.GetFrogParamName();//需要读取的值名称集合
            var dirInit = LoadInitDataHandler(values);
            if (dirInit != null)
            {
                //取第一组值
                var dir = new Dictionary<string, string>();
                // Copies the pairs into a new dictionary and keeps the first value for each key. A
                // repeated key in the handler's result is dropped instead of raising on Add.
                foreach (var item in dirInit)
                {
                    if (!dir.ContainsKey(item.Key))
                    {
                        dir.Add(item.Key, item.Value);
                    }
                }

                // An empty result does not clear InitInfo. Because InitInfo is static, a value set
                // by an earlier Init stays in use.
                if (dir.Count > 0)
                {
                    InitInfo = FaceInitInfo.DicToInitData(dir);
                }
            }
            else
            {
                mainRef.Msg = "初始化参数为null";
                return mainRef;
            }
            //没取到过初始化参数
            if (InitInfo == null)
            {
                // Reached only when no call of Init has ever produced values, since the static
                // InitInfo is not reset between calls.
                mainRef.Msg = "初始化参数为null";
                return mainRef;
            }

            // The payload is a list of id/setValue pairs, one for each non-blank InitInfo field,
            // added in a fixed order.
            FrogModelMain<List<FrogInitModelSub>> sInitData = new FrogModelMain<List<FrogInitModelSub>>();
            List<FrogInitModelSub> subData = new List<FrogInitModelSub>();
            var frogInit = new FrogInitModelSub();
            // From this point every early return and failure reports status false. Success is set
            // only when the reply code is "0".
            mainRef.status = false;
            // SaveSettingHandler is not called in this method, but Init requires it together with
            // LoadSettingHandler before it continues.
            if (LoadSettingHandler == null || SaveSettingHandler == null)
            {
                mainRef.Msg = "设置参数委托未实现！";
                return mainRef;
            }
            // Runs synchronously so that FSettingData.ipAddress is filled before the "/sys/init"
            // URL is built below.
            ReSetSettingData();
            // The upload runs on a thread-pool thread and is not awaited. UploadInfo swallows its
            // own errors, so Init neither waits for it nor sees its failures.
            System.Action upLd = () =>
            {
                this.UploadInfo(InitInfo.posId, InitInfo.lockNum, InitInfo.GrantUser);
            };
            upLd.BeginInvoke(null, null);

            // The first entry reuses the FrogInitModelSub created above. Every later block creates
            // a new instance, because adding the same object twice would make both list entries
            // share one value.
            if (!string.IsNullOrWhiteSpace(InitInfo.wzf_appid))
            {
                frogInit.id = "wzf_appid";
                frogInit.setValue = InitInfo.wzf_appid;
                subData.Add(frogInit);
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.wzf_mch_id))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "wzf_mch_id";
                frogInit.setValue = InitInfo.wzf_mch_id;
                subData.Add(frogInit);
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.wzf_sub_mch_id))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "wzf_sub_mch_id";
                frogInit.setValue = InitInfo.wzf_sub_mch_id;
                subData.Add(frogInit);
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.wzf_paternerkey))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "wzf_paternerkey";
                frogInit.setValue = InitInfo.wzf_paternerkey;
                subData.Add(frogInit);
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.wzf_wxpay_serverip))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "wzf_wxpay_serverip";
                frogInit.setValue = InitInfo.wzf_wxpay_serverip;
                subData.Add(frogInit);
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.branchNo))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "branchNo";
                frogInit.setValue = InitInfo.branchNo;
                subData.Add(frogInit);
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.branchName))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "branchName";
                frogInit.setValue = InitInfo.branchName;
                subData.Add(frogInit);
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.posId))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "posId";
                frogInit.setValue = InitInfo.posId;
                subData.Add(frogInit);
                // From posId onward each block also assigns the list to sInitData.Data. The
                // assignment stores the same list object, so entries added after it still appear
                // in the payload.
                sInitData.Data = subData;
            }              

            if (!string.IsNullOrWhiteSpace(InitInfo.dbHost))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "dbHost";
                frogInit.setValue = InitInfo.dbHost;
                subData.Add(frogInit);
                sInitData.Data = subData;
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.dbPort))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "dbPort";
                frogInit.setValue = InitInfo.dbPort;
                subData.Add(frogInit);
                sInitData.Data = subData;
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.dbName))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "dbName";
                frogInit.setValue = InitInfo.dbName;
                subData.Add(frogInit);
                sInitData.Data = subData;
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.dbUser))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "dbUser";
                frogInit.setValue = InitInfo.dbUser;
                subData.Add(frogInit);
                sInitData.Data = subData;
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.dbPwd))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "dbPwd";
                frogInit.setValue = InitInfo.dbPwd;
                subData.Add(frogInit);
                sInitData.Data = subData;
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.computer_name))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "computer_name";
                frogInit.setValue = InitInfo.computer_name;
                subData.Add(frogInit);
                sInitData.Data = subData;
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.app_version))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "app_version";
                frogInit.setValue = InitInfo.app_version;
                subData.Add(frogInit);
                sInitData.Data = subData;
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.evmetor_pay_id))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "evmetor_pay_id";
                frogInit.setValue = InitInfo.evmetor_pay_id;
                subData.Add(frogInit);
                sInitData.Data = subData;
            }

            if (!string.IsNullOrWhiteSpace(InitInfo.pay_sub_appid))
            {
                frogInit = new FrogInitModelSub();
                frogInit.id = "pay_sub_appid";
                frogInit.setValue = InitInfo.pay_sub_appid;
                subData.Add(frogInit);
                sInitData.Data = subData;
            }

            try
            {
                // If FSettingData was never loaded, this line throws and the catch below turns the
                // exception into an error message.
                string url = FSettingData.ipAddress + "/sys/init";
                // The logged copy comes from MaskInitSecrets, so the database password and partner
                // key never reach the log, while the encrypted request still carries them.
                LogWriter.WriteLog("初始化请求:" + url + "，Data:" + MaskInitSecrets(sInitData), false);
                // Every request body is serialised to JSON, encrypted with AESEncrypt under the
                // static key, and sent as Base64 text. Replies come back in the same form.
                string data = AESEncrypt(HttpClient.SerializeObject(sInitData), "utf-8", key, "");
                // The same two timeout values, 30000 and 60000, are passed on every device request
                // in this class.
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                // AESDecrypt throws on a reply that is not valid Base64 or does not decrypt, and
                // the catch below handles it.
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("初始化响应：" + reply, false);
                // The device answers with a ServerRefModel whose code is "0" on success. Other
                // codes carry a message.
                ServerRefModel ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                mainRef.MsgData = ret;
                if (ret.code == "0")
                {
                    mainRef.status = true;
                    // The update check runs in the background with the version the device reports
                    // and the package stored next to the executable. Init returns without waiting
                    // for it.
                    System.Action act = () =>
                    {
                        this.UpdateAPK(System.Windows.Forms.Application.StartupPath + @"\timelypay.apk", ret.app_version);
                    };
                    act.BeginInvoke(null, null);
                }
            }
            catch (Exception ex)
            {
                // Unlike the other request methods, Init does not start a background settings
                // reload on failure. The error goes to Msg, not MsgData.
                mainRef.Msg = "设备初始化异常，" + ex.Message;
                return mainRef;
            }
            return mainRef;
        }

        /// <summary>
        /// 日志用：隐藏初始化参数中的密码和密钥
        /// </summary>
        private static string MaskInitSecrets(FrogModelMain<List<FrogInitModelSub>> initData)
        {
            // Builds a separate copy so that the list actually sent to the device keeps its real
            // values. If Data was never assigned, the logged JSON carries no entries.
            var logData = new FrogModelMain<List<FrogInitModelSub>>();
            if (initData.Data != null)
            {
                logData.Data = new List<FrogInitModelSub>();
                foreach (var item in initData.Data)
                {
                    // Only the ids "dbPwd" and "wzf_paternerkey" are masked. Every other value is
                    // logged as it is.
                    bool secret = item.id == "dbPwd" || item.id == "wzf_paternerkey";
                    logData.Data.Add(new FrogInitModelSub() { id = item.id, setValue = secret ? "******" : item.setValue });
                }
            }
            return HttpClient.SerializeObject(logData);
        }

        /// <summary>
        /// Asks the device to clear its data with an empty encrypted JSON object. Any decoded
        /// reply, success or error, also lowers the shared polling flag and so stops a running
        /// QueryOpenId or QueryFaceCode.
        /// </summary>
        public override MainRefMsg<string> ClearData()
        {
            var mainRef = new MainRefMsg<string>();
            mainRef.status = false;
            try
            {
                LogWriter.WriteLog("清理数据请求:" + FSettingData.ipAddress + "，Data:{}", false);
                string url = FSettingData.ipAddress + "/sys/clear";
                string data = AESEncrypt("{}", "utf-8", key, "");
                LogWriter.WriteLog("清理数据请求：URL:" + url + "，Data:{}", false);
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("清理数据响应：" + reply, false);
                var ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                // A non-zero code leaves status false and puts the device's message into MsgData.
                if (ret.code != "0")
                {
                    mainRef.MsgData = "数据清理出错，" + ret.message;
                }
                else
                {
                    mainRef.status = true;
                    mainRef.MsgData = string.Empty;
                }
                // Reached only when a reply was decoded. If the request throws, the flag stays as
                // it was and the pollers keep running.
                _queryIng = false;
                return mainRef;
            }
            catch (Exception ex)
            {
                // On any exception the stored settings are reloaded on a background thread so that
                // a changed device address is picked up by the next call. The caller gets the
                // error at once without waiting for the reload.
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                mainRef.MsgData = "清理数据异常，" + ex.Message;
                return mainRef;
            }
        }

        /// <summary>
        /// Sends the sale item data to "/item/commit" and reports status true only when the reply
        /// code is "0".
        /// </summary>
        public override MainRefMsg<string> ItemCommit(FrogModelMain<FrogItemData> Data)
        {
            MainRefMsg<string> mainRef = new MainRefMsg<string>();
            mainRef.status = false;
            try
            {
                LogWriter.WriteLog("销售数据请求:" + FSettingData.ipAddress + "，Data:" + Model.HttpClient.SerializeObject(Data), false);
                string url = FSettingData.ipAddress + "/item/commit";
                LogWriter.WriteLog("销售数据请求：URL:" + url + "，Data:" + Model.HttpClient.SerializeObject(Data), false);
                // The payload is serialised again here for encryption. The same JSON also appears
                // twice in the log above.
                string data = AESEncrypt(Model.HttpClient.SerializeObject(Data), "utf-8", key, "");
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("销售数据响应：" + reply, false);
                var ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    mainRef.MsgData = "发送销售数据出错，" + ret.message;
                }
                else
                {
                    mainRef.status = true;
                    mainRef.MsgData = string.Empty;
                }
                return mainRef;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                mainRef.MsgData = "销售数据异常，" + ex.Message;
                return mainRef;
            }
        }

        /// <summary>
        /// Starts a member-identification session on the device. The method returns only whether
        /// the device accepted the request. The member's id arrives later through
        /// OpenIdOrFaceCodeHandler, called from the QueryOpenId poller.
        /// </summary>
        public override MainRefMsg<string> VipIdentify(string channel = "")
        {
            MainRefMsg<string> errResult = new MainRefMsg<string>() { status = false };
            try
            {
                FrogModelMain<FaceVipData> sIdentifyData = new FrogModelMain<FaceVipData>();
                sIdentifyData.Data = new FaceVipData()
                {
                    spay_channel = channel
                };
                // The flag must be true before the poller starts, because QueryOpenId leaves at
                // once when its while condition is false.
                _queryIng = true;
                //开启一个线程轮询
                System.Action queryAct = () =>
                {
                    this.QueryOpenId();
                };
                // The poller starts before the identify request is sent. Its first pass sleeps
                // 2000 ms, which gives the request time to reach the device.
                queryAct.BeginInvoke(null, null);
                //设置请求参数
                string url = FSettingData.ipAddress + "/vip/identify";
                string data = AESEncrypt(HttpClient.SerializeObject(sIdentifyData), "utf-8", key, "");
                LogWriter.WriteLog("会员识别请求：URL:" + url + "，Data:" + HttpClient.SerializeObject(sIdentifyData), false);
                // If this request fails, the poller keeps running until it gets a final code,
                // reaches its pass limit, or the flag is cleared.
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("会员识别响应：" + reply, false);
                ServerRefModel ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    errResult.MsgData = "获取openId出错，" + ret.message;
                }
                else
                {
                    errResult.status = true;
                    errResult.MsgData = string.Empty;
                }

                // The name errResult aside, this object is also the success result.
                return errResult;
            }
            catch (Exception ex)
            {
                // The exception path does not lower _queryIng, so the background poller started
                // above keeps polling.
                System.Action act = () =>
                {
                    ReSetSettingData();
                };
                act.BeginInvoke(null, null);
                errResult.MsgData = "获取openId异常，" + ex.Message;
                return errResult;
            }
        }

        /// <summary>
        /// A single query of the member-identification state. Unlike the other methods, it returns
        /// the whole decoded reply, including the openId fields, in MsgData.
        /// </summary>
        public override MainRefMsg<ServerRefModel> VipQuery()
        {
            MainRefMsg<ServerRefModel> mainRef = new MainRefMsg<ServerRefModel>();
            mainRef.status = false;
            try
            {
                LogWriter.WriteLog("会员查询请求:" + FSettingData.ipAddress + "，Data:{}", false);
                string url = FSettingData.ipAddress + "/vip/query";
                string data = AESEncrypt("{}", "utf-8", key, "");
                LogWriter.WriteLog("会员查询请求：URL:" + url + "，Data:{}", false);
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("会员查询响应：" + reply, false);
                // MsgData holds the reply whatever its code, and status is true only for code "0".
                mainRef.MsgData = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (mainRef.MsgData.code == "0")
                {
                    mainRef.status = true;
                }
                return mainRef;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                // Errors go to Msg here, while the string-result methods put them into MsgData.
                mainRef.Msg = "会员查询异常，" + ex.Message;
                return mainRef;
            }
        }

        /// <summary>
        /// Wraps the caller's model in the common envelope and posts it to "/vip/commit". Status is
        /// true only for code "0".
        /// </summary>
        public override MainRefMsg<string> VipCommit(VipCommitModel CommitModel)
        {
            MainRefMsg<string> result = new MainRefMsg<string>() { status = false };
            try
            {
                FrogModelMain<VipCommitModel> sCommitData = new FrogModelMain<VipCommitModel>();
                sCommitData.Data = CommitModel;
                string url = FSettingData.ipAddress + "/vip/commit";
                LogWriter.WriteLog("提交会员信息请求：URL:" + url + "，Data:" + HttpClient.SerializeObject(sCommitData), false);
                string data = AESEncrypt(HttpClient.SerializeObject(sCommitData), "utf-8", key, "");
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("提交会员信息响应：" + reply, false);
                ServerRefModel ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    result.MsgData = "提交会员信息出错，" + ret.message;
                }
                else
                {
                    result.status = true;
                    result.MsgData = string.Empty;
                }
                return result;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };
                act.BeginInvoke(null, null);
                result.MsgData = "提交会员信息异常，" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Starts a face-payment session. PayMode is sent as face_enable, with 1 as the default.
        /// The face code is delivered asynchronously by QueryFaceCode through
        /// OpenIdOrFaceCodeHandler, while this method reports only whether the device accepted the
        /// request.
        /// </summary>
        public override MainRefMsg<string> PayIdentity(int PayMode = 1, string channel = "")
        {
            MainRefMsg<string> mainRef = new MainRefMsg<string>() { status = false };
            try
            {
                // Raised before the poller starts so that QueryFaceCode enters its loop. Here the
                // poller starts before the request object is even built.
                _queryIng = true;
                System.Action queryAct = () =>
                {
                    this.QueryFaceCode();
                };
                queryAct.BeginInvoke(null, null);

                FrogModelMain<FacePayData> sIdentifyData = new FrogModelMain<FacePayData>();
                // The channel defaults to an empty string and is sent as it is.
                sIdentifyData.Data = new FacePayData()
                {
                    face_enable = PayMode,
                    spay_channel = channel
                };
                string url = FSettingData.ipAddress + "/pay/identify";
                string data = AESEncrypt(HttpClient.SerializeObject(sIdentifyData), "utf-8", key, "");
                LogWriter.WriteLog("人脸支付请求：URL:" + url + "，Data:" + HttpClient.SerializeObject(sIdentifyData), false);
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("人脸支付响应：" + reply, false);
                var ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    mainRef.MsgData = "人脸支付出错，" + ret.message;
                }
                else
                {
                    mainRef.status = true;
                    mainRef.MsgData = string.Empty;
                }
                return mainRef;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                mainRef.MsgData = "人脸支付异常，" + ex.Message;
                return mainRef;
            }
        }

        /// <summary>
        /// A single query of "/pay/query". On success MsgData holds an id from the reply, not the
        /// face code that QueryFaceCode reports from the same endpoint.
        /// </summary>
        public override MainRefMsg<string> PayQuery()
        {
            var mainRef = new MainRefMsg<string>();
            mainRef.status = false;
            try
            {
                LogWriter.WriteLog("人脸支付查询:" + FSettingData.ipAddress + "，Data:{}", false);
                string url = FSettingData.ipAddress + "/pay/query";
                string data = AESEncrypt("{}", "utf-8", key, "");
                LogWriter.WriteLog("人脸支付查询请求：URL:" + url + "，Data:{}", false);
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("人脸支付查询响应：" + reply, false);
                var ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    mainRef.MsgData = "人脸支付查询出错，" + ret.message;
                }
                else
                {
                    mainRef.status = true;
                    // The sub-merchant openId is preferred whenever it is non-blank. Otherwise
                    // openId is returned, and it may be empty or null.
                    mainRef.MsgData = string.IsNullOrWhiteSpace(ret.subOpenId) ? ret.openId : ret.subOpenId;
                }
                return mainRef;

            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                mainRef.MsgData = "人脸支付查询异常，" + ex.Message;
                return mainRef;
            }
        }

        /// <summary>
        /// Compares the version the device reports with the versionName inside the local APK at
        /// Path. The package is uploaded only when the device's version is lower. Results and
        /// errors are only logged, because the method is started in the background by Init.
        /// </summary>
        public override void UpdateAPK(string Path, string ApkVersion)
        {
            LogWriter.WriteLog("apk版本检查，传入版本号：" + ApkVersion, false);
            try
            {
                // CompareVersion(device, local) < 0 means that the device is older. For example,
                // device "1.2.3" against local "1.2.10" gives -1, so the upload runs. A
                // non-numeric segment in either version also gives -1.
                if (this.CompareVersion(ApkVersion, this.GetApkVersion(Path)) < 0)
                {
                    LogWriter.WriteLog("升级开始...", false);
                    try
                    {
                        // A missing file gives an empty array here. GetApkVersion, however, reads
                        // the same path first, so a missing package already ends in the outer
                        // catch.
                        byte[] bFileData = File2Bytes(Path);
                        string url = FSettingData.ipAddress + "/sys/update";
                        // The package bytes go through SendDataEx without AES encryption, and the
                        // reply is parsed as plain JSON, unlike every other device call.
                        string reply = Model.HttpClient.SendDataEx(ModelType.WeiXin, url, bFileData, null, true, 30000, 60000);
                        ServerRefModel ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                        LogWriter.WriteLog("升级响应：" + HttpClient.SerializeObject(ret), false);
                        if (ret.code != "0")
                        {
                            LogWriter.WriteLog("升级APK出错，" + ret.message, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Upload failures trigger the same background settings reload as the other
                        // request methods.
                        System.Action act = () =>
                        {
                            ReSetSettingData();
                        };

                        act.BeginInvoke(null, null);
                        LogWriter.WriteLog("升级APK异常，" + ex.Message, false);
                    }
                }
                else
                {
                    LogWriter.WriteLog("版本一致无需升级", false);
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the version check itself, for example a missing or
                // unreadable package. No reload is started in this case.
                LogWriter.WriteErrLog("升级APK异常", ex);
            }
        }

        /// <summary>
        /// Sends a recharge for a single member as a list with one entry, and reports status true
        /// only for code "0".
        /// </summary>
        public override MainRefMsg<string> VipCharge(FrogChargeInfo Data)
        {
            MainRefMsg<string> result = new MainRefMsg<string>() { status = false };
            try
            {
                FrogModelMain<FrogVipCharge> sCommitData = new FrogModelMain<FrogVipCharge>();
                var vipCharge = new FrogVipCharge();
                // The real amount equals the recharge amount of the only entry, so nothing is
                // totalled over several entries.
                vipCharge.real_amt = Data.recharge_amt;
                var chargeList = new List<FrogChargeInfo>();
                // The caller's object is placed into the list as it is, not copied.
                chargeList.Add(Data);
                vipCharge.recharges = chargeList;
                sCommitData.Data = vipCharge;
                string url = FSettingData.ipAddress + "/vip/recharge";
                LogWriter.WriteLog("会员充值请求：URL:" + url + "，Data:" + HttpClient.SerializeObject(sCommitData), false);
                string data = AESEncrypt(HttpClient.SerializeObject(sCommitData), "utf-8", key, "");
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("会员充值响应：" + reply, false);
                ServerRefModel ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    result.MsgData = "发送数据出错，" + ret.message;
                }
                else
                {
                    result.status = true;
                    result.MsgData = string.Empty;
                }
                return result;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                result.MsgData = "会员充值异常，" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Returns Base64 AES-256-CBC ciphertext with PKCS7 padding. AESDecrypt must receive the
        /// same charset, key and vector, and every caller here passes "utf-8", the static key and
        /// an empty vector.
        /// </summary>
        private string AESEncrypt(string toEncrypt, string charset, string key, string vector)
        {
            Encoding encoding = Encoding.GetEncoding(charset);

            byte[] keys = new byte[32];
            // The key is padded with spaces to 32 characters, and only the first 32 encoded bytes
            // are kept. A short key such as "abc" becomes "abc" followed by 29 spaces, while
            // characters past the 32nd byte are ignored.
            Array.Copy(encoding.GetBytes(key.PadRight(keys.Length, ' ')), keys, keys.Length);
            SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
            // The AES key is the SHA-256 hash of those 32 bytes, which is always 32 bytes long and
            // so selects AES-256.
            keys = sha256.ComputeHash(keys);

            // A new byte array is already all zero, so an empty vector yields a zero IV.
            byte[] IV = new byte[16];
            if (vector == null || vector.Length == 0)
            {
                //如果没有指定向量则用16个0表示
                Array.Clear(IV, 0, 16);
            }
            else
            {
                // A non-empty vector is padded with spaces to 16 characters and cut to 16 bytes,
                // in the same way as the key but without hashing.
                Array.Copy(encoding.GetBytes(vector.PadRight(IV.Length, ' ')), IV, IV.Length);
            }

            byte[] doFinal = null;
            AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider();
            // CBC with PKCS7 padding means a plaintext of n bytes becomes 16 * (n / 16 + 1) bytes.
            // For example, "{}" is 2 bytes, becomes 16 bytes of ciphertext, and is sent as 24
            // Base64 characters.
            aesProvider.Mode = CipherMode.CBC;
            aesProvider.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = aesProvider.CreateEncryptor(keys, IV);
            byte[] doInput = Encoding.GetEncoding(charset).GetBytes(toEncrypt);
            doFinal = transform.TransformFinalBlock(doInput, 0, doInput.Length);
            // Base64 keeps the ciphertext as text so that it can be sent as a string body.
            return Convert.ToBase64String(doFinal);
        }

        /// <summary>
        /// Reverses AESEncrypt by building the same derived key and IV, decoding Base64, and
        /// decrypting in CBC mode with PKCS7 padding. Invalid Base64, a wrong key or bad padding
        /// throws to the caller.
        /// </summary>
        private string AESDecrypt(string txt, string charset, string key, string vector)
        {
            Encoding encoding = Encoding.GetEncoding(charset);

            byte[] keys = new byte[32];
            Array.Copy(encoding.GetBytes(key.PadRight(keys.Length, ' ')), keys, keys.Length);
            SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
            keys = sha256.ComputeHash(keys);

            byte[] IV = new byte[16];
            if (vector == null || vector.Length == 0)
            {
                //如果没有指定向量则用16个0表示
                Array.Clear(IV, 0, 16);
            }
            else
            {
                Array.Copy(encoding.GetBytes(vector.PadRight(IV.Length, ' ')), IV, IV.Length);
            }

            // Throws FormatException when the reply is not Base64, for example a plain-text error
            // page. Each caller's catch then handles it.
            byte[] doInput = Convert.FromBase64String(txt);
            AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider();
            aesProvider.Mode = CipherMode.CBC;
            aesProvider.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = aesProvider.CreateDecryptor(keys, IV);
            byte[] doFinal = transform.TransformFinalBlock(doInput, 0, doInput.Length);
            // Trailing NUL characters are removed before the JSON is parsed.
            return encoding.GetString(doFinal).TrimEnd('\0');
        }

        /// <summary>
        /// 消息上传
        /// </summary>
        private void UploadInfo(string posId, string lockNum, string User)
        {
            // The whole report is fire-and-forget: every exception, including a network failure,
            // is swallowed, and the response body is discarded.
            try
            {
                string product = "慧眼识人";
                string no = lockNum;
                string username = User;
                // A null or empty user is replaced by a fixed default name before it is sent.
                if (string.IsNullOrEmpty(username)) username = "测试";
                string posno = posId;
                string version = "思迅windows";
                //当前时间（yyyy-MM-dd HH:mm:ss.fff） 
                string operdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");//匹配格式化时间字符串
                // The values are put into the query string exactly as given, together with fixed
                // product and version labels and a timestamp with milliseconds.
                string url = string.Format("http://online.pos-vendor.example/api/online4/index?no={0}&username={1}&posno={2}&product={3}&version={4}&operdate={5}", no, username, posno, product, version, operdate);
                // The returned text is not used. Only the GET request matters.
                GetHttpResponse(url);
            }
            catch
            {

            }
        }

        /// <summary>
        /// 获取当前请求的网页内容
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <returns>返回网站返回的数据</returns>
        private string GetHttpResponse(string url)
        {
            // Sends a blocking GET and reads the whole body as UTF-8. Errors from GetResponse,
            // such as HTTP error statuses, reach the caller, and UploadInfo swallows them.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.ContentType = "text/html;charset=UTF-8";
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream myResponseStream = response.GetResponseStream();
            StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.GetEncoding("utf-8"));
            // The stream is read to the end before both readers are closed.
            string retHtml = myStreamReader.ReadToEnd();
            myStreamReader.Close();
            myResponseStream.Close();
            return retHtml;
        }

        /// <summary>
        /// 将Apk转换为bytes
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private byte[] File2Bytes(string path)
        {
            // A missing file gives an empty array instead of an exception.
            if (!System.IO.File.Exists(path))
            {
                return new byte[0];
            }
            System.IO.FileInfo fi = new System.IO.FileInfo(path);
            byte[] buff = new byte[fi.Length];
            System.IO.FileStream fs = fi.OpenRead();
            // The buffer is sized from the file length, and the contents are read with a single
            // Read call.
            fs.Read(buff, 0, Convert.ToInt32(fs.Length));
            fs.Close();
            return buff;
        }

        /// <summary>
        /// 获取APK版本号
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string GetApkVersion(string path)
        {
            // The manifest is extracted from the APK (a ZIP archive) into a file with this name in
            // the current working directory, read back, and parsed as Android binary XML.
            string AndroidManifestXml = "AndroidManifest.xml";
            // ZipFile.Read throws when the path does not exist, and UpdateAPK's outer catch
            // receives the exception.
            using (ZipFile zip = ZipFile.Read(path))
            {
                using (Stream stream = zip[AndroidManifestXml].OpenReader())
                {
                    byte[] data;
                    // Creating the file overwrites any copy left by an earlier call, and the
                    // stream length is used as the buffer size.
                    using (FileStream fs = File.Create(AndroidManifestXml, (int)stream.Length))
                    {
                        // Size the array according to the length of the Stream:
                        data = new byte[stream.Length];
                        // Read the manifest entry (a single Read may return only part of it):
                        data = new BinaryReader(stream).ReadBytes(data.Length);
                        // Write the bytes:
                        fs.Write(data, 0, data.Length);
                    }
                }
            }

            // Reading back the extracted file gives the bytes that AndroidXmlReader parses from
            // memory.
            var bytes = File.ReadAllBytes(AndroidManifestXml);
            // An empty manifest is an error rather than a silent default version.
            if (bytes.Length == 0)
                throw new IOException("Empty file");

            using (MemoryStream manifestStream = new MemoryStream(bytes))
            {
                // Walks the elements in document order and checks every attribute on each one, so
                // the first "android:versionName" found is the one returned.
                var manifestReader = new AndroidXml.AndroidXmlReader(manifestStream);
                while (manifestReader.Read())
                {
                    // Skips anything that is not an element, because only element nodes carry the
                    // attributes searched here.
                    if (manifestReader.NodeType != XmlNodeType.Element)
                        continue;

                    for (int i = 0; i < manifestReader.AttributeCount; i++)
                    {
                        manifestReader.MoveToAttribute(i);
                        // Matches the attribute name with its prefix, exactly as the reader
                        // reports it.
                        if (manifestReader.Name == "android:versionName")
                        {
                            // The temporary file is deleted only on this path. When no versionName
                            // is found, the extracted file remains in the working directory.
                            File.Delete(AndroidManifestXml);
                            LogWriter.WriteLog("apk版本号：" + manifestReader.Value, false);
                            return manifestReader.Value;
                        }
                    }
                    manifestReader.MoveToElement();
                }
            }
            // The fallback version when no element carries versionName. For example, it compares
            // as lower than "1.0.1" and as higher than "1.0".
            return "1.0.0";
        }

        /// <summary>
        /// Returns 1, 0 or -1 by comparing dot-separated numeric segments from left to right. For
        /// example, "2.1" against "2.0.9" gives 1, because 1 &gt; 0 in the second segment.
        /// </summary>
        private int CompareVersion(string ver1, string ver2)
        {
            // An empty string splits into one empty segment, which fails TryParse and so compares
            // as -1.
            string[] currs = ver1.Split('.');
            string[] lasts = ver2.Split('.');
            for (int i = 0; i < currs.Length; i++)
            {
                // When ver1 has more segments and all shared ones are equal, ver1 is higher. For
                // example, "1.2.0" against "1.2" gives 1.
                if (i >= lasts.Length)
                {
                    return 1;
                }
                int curr = 0;
                int last = 0;
                // Any segment on either side that is not an integer makes ver1 count as lower,
                // whichever side failed.
                if (!Int32.TryParse(currs[i], out curr) || !Int32.TryParse(lasts[i], out last))
                {
                    return -1;
                }
                if (curr > last)
                {
                    return 1;
                }
                else if (curr < last)
                {
                    return -1;
                }
            }
            //前面各段相同时，段数少的版本小
            return currs.Length < lasts.Length ? -1 : 0;
        }

        /// <summary>
        /// 清除会员数据
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> ClearVipData()
        {
            // Clears member data on the device through "/sys/clear/vip". Like ClearData, it lowers
            // the polling flag after any decoded reply.
            MainRefMsg<string> mainRef = new MainRefMsg<string>();
            mainRef.status = false;
            try
            {
                string url = FSettingData.ipAddress + "/sys/clear/vip";
                string data = AESEncrypt("{}", "utf-8", key, "");
                LogWriter.WriteLog("清会员请求：URL:" + url + "，Data:{}", false);
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("清会员响应：" + reply, false);
                var ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    mainRef.MsgData = "清会员出错，" + ret.message;
                }
                else
                {
                    mainRef.status = true;
                    mainRef.MsgData = string.Empty;
                }
                // This stops a running QueryOpenId or QueryFaceCode at its next loop check.
                _queryIng = false;
                return mainRef;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                mainRef.MsgData = "清会员异常，" + ex.Message;
                return mainRef;
            }
        }

        /// <summary>
        /// 清除明细数据
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> ClearListData()
        {
            // Clears the detail data through "/sys/clear/list". Unlike ClearData and ClearVipData,
            // it leaves the polling flag untouched.
            MainRefMsg<string> mainRef = new MainRefMsg<string>();
            mainRef.status = false;
            try
            {
                string url = FSettingData.ipAddress + "/sys/clear/list";
                string data = AESEncrypt("{}", "utf-8", key, "");
                LogWriter.WriteLog("清明细请求：URL:" + url + "，Data:{}", false);
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("清明细响应：" + reply, false);
                var ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    mainRef.MsgData = "清明细出错，" + ret.message;
                }
                else
                {
                    mainRef.status = true;
                    mainRef.MsgData = string.Empty;
                }
                // The result depends only on the reply code. The flag is not reset here.
                return mainRef;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                mainRef.MsgData = "清明细异常，" + ex.Message;
                return mainRef;
            }
        }

        /// <summary>
        /// 置灰刷脸
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> FaceDisable()
        {
            // Asks the device to grey out its face button through "/sys/face/disable". The polling
            // flag is not changed.
            MainRefMsg<string> mainRef = new MainRefMsg<string>();
            mainRef.status = false;
            try
            {
                string url = FSettingData.ipAddress + "/sys/face/disable";
                string data = AESEncrypt("{}", "utf-8", key, "");
                LogWriter.WriteLog("刷脸按钮置灰请求：URL:" + url + "，Data:{}", false);
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("刷脸按钮置灰响应：" + reply, false);
                var ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    mainRef.MsgData = "刷脸按钮置灰出错，" + ret.message;
                }
                else
                {
                    mainRef.status = true;
                    mainRef.MsgData = string.Empty;
                }
                return mainRef;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                mainRef.MsgData = "刷脸按钮置灰异常，" + ex.Message;
                return mainRef;
            }
        }

        /// <summary>
        /// Writes the text to the class's serial port and waits for an answer. The portName,
        /// baudRate, parity, dataBits and stopBits parameters are not read in this method, because
        /// the port that Open sets up is used.
        /// </summary>
        public override string SendSerialData(string data, string portName, Int32 baudRate, Parity parity, Int32 dataBits, StopBits stopBits)
        {
            // Open is expected to create sPort, and the next line dereferences it.
            if (sPort == null)
            {
                this.Open();
            }
            if (!sPort.IsOpen)
            {
                sPort.Open();
            }
            // The outgoing text is sent as UTF-8 bytes without any terminator.
            byte[] writeData = System.Text.Encoding.UTF8.GetBytes(data);
            sPort.Write(writeData, 0, writeData.Length);

            // i starts at 1 and is incremented before each pass, so the passes run with i from 2
            // to 10. That gives 9 one-second waits, about 9 seconds in total, before "TIMEOUT".
            int i = 1;
            string getStr = string.Empty;
            do
            {
                ++i;
                System.Threading.Thread.Sleep(1000);
                // Takes whatever has arrived so far and removes NUL characters. The first
                // non-blank chunk is returned even if the device sends more afterwards.
                getStr = sPort.ReadExisting().Replace("\0", string.Empty);
                if (!string.IsNullOrWhiteSpace(getStr))
                {
                    LogWriter.WriteLog("串口响应数据：" + getStr, false);
                    return getStr;
                }
            }
            while (i < 10);

            // A fixed marker string rather than an exception, so callers must check for it.
            return "TIMEOUT";
        }

        /// <summary>
        /// Subscribes sPort_DataReceived to incoming serial data when a port is configured.
        /// </summary>
        private void WatchSerialData()
        {
            // "NONE" is set by ReSetSettingData when no ComPort value is stored.
            if (FSettingData.ComPort != "NONE")
            {
                if (sPort == null)
                {
                    this.Open();
                }
                if (!sPort.IsOpen)
                {
                    sPort.Open();
                }

                //DataReceived事件
                sPort.DataReceived -= new SerialDataReceivedEventHandler(sPort_DataReceived);
                // The handler is removed before it is added, so repeated calls still leave exactly
                // one subscription and each chunk is handled once.
                sPort.DataReceived += new SerialDataReceivedEventHandler(sPort_DataReceived);
            }
        }

        /// <summary>
        /// Turns data arriving on the serial port into keystrokes for the window that has focus,
        /// and then closes the port.
        /// </summary>
        private void sPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] byteRead = new byte[1024];
            // The 500 ms pause lets more of the message arrive, so that one Read collects it
            // instead of several fragments.
            System.Threading.Thread.Sleep(500);
            // At most 1024 bytes are read. The length actually read limits the decoding below.
            int length = sPort.Read(byteRead, 0, 1024);
            string str = System.Text.Encoding.UTF8.GetString(byteRead, 0, length);
            LogWriter.WriteLog("接收到数据长度：" + length.ToString() + "，接收到数据内容：" + str, false);
            // SendKeys treats characters such as +, ^, %, ~, parentheses and braces as key codes
            // rather than literal text.
            SendKeys.Send(str);
            if (sPort != null)
            {
                try
                {
                    // Closing the port means no more data events arrive until the port is opened
                    // again, so each subscription delivers one chunk. Errors while closing are
                    // ignored.
                    sPort.Close();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Background poller started by VipIdentify. It queries "/vip/query" until the device
        /// answers code "0", reports a final code, the flag is cleared, the pass limit is reached,
        /// or errors pile up. On success it hands the sub-merchant openId, or else the openId, to
        /// OpenIdOrFaceCodeHandler.
        /// </summary>
        private void QueryOpenId()
        {
            try
            {
                //轮询的返回结果
                string tempResult = string.Empty;
                string url = string.Empty;
                string data = string.Empty;
                ServerRefModel ret = new ServerRefModel();
                // Counts failed passes in total, not in a row. The fourth exception ends polling
                // even when successful passes came in between.
                int err_count1 = 0;
                int total_time = 0;
                // ClearData, ClearVipData, FaceCodeClean or the QueryIng setter can set this flag
                // to false, and the loop then stops before its next pass.
                while (_queryIng)
                {
                    try
                    {
                        total_time++;
                        // total_time counts passes, not seconds. At most 60 passes run, each with
                        // a 2000 ms sleep plus the request time, so the limit is at least 120
                        // seconds of waiting.
                        if (total_time > 60)
                        {
                            LogWriter.WriteLog("QueryOpenId轮询超时(60s)", false);
                            return;
                        } 
                        // The sleep comes before every request, including the first, so the first
                        // query goes out 2 s after the poller starts.
                        System.Threading.Thread.Sleep(2000);
                        url = FSettingData.ipAddress + "/vip/query";
                        LogWriter.WriteLog("QueryOpenId请求:" + url + "，Data:{}", false);
                        data = AESEncrypt("{}", "utf-8", key, "");
                        tempResult = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                        tempResult = AESDecrypt(tempResult, "utf-8", key, "");
                        LogWriter.WriteLog("QueryOpenId响应：" + tempResult, false);
                        ret = HttpClient.DeserializeObject<ServerRefModel>(tempResult);
                        // Code "0" means that the member was identified. Leaving the loop with
                        // break keeps ret for the handler call below.
                        if (ret.code == "0")
                        {
                            break;
                        }
                        else if (ret.code == "1")
                        {
                            // Code "1" means still waiting. continue checks the flag again before
                            // the next pass.
                            continue;
                        }
                        else//轮询结束
                        {
                            // Any other code ends polling without calling the handler.
                            LogWriter.WriteLog("手动取消或识别异常", false);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The first three failures are logged and polling continues. The fourth is
                        // logged with its exception and ends the poller.
                        err_count1++;
                        if (err_count1 < 4)
                        {
                            LogWriter.WriteLog("OpenId轮询失败：" + err_count1.ToString() + "次", false);
                        }
                        else
                        {
                            LogWriter.WriteErrLog("QueryOpenId异常#1，", ex);
                            return;
                        }
                    }
                }
                // The loop leaves normally only through code "0" or when the flag is cleared, so
                // the handler runs only when identification succeeded.
                if (OpenIdOrFaceCodeHandler != null && ret.code == "0")
                {
                    OpenIdOrFaceCodeHandler(string.IsNullOrWhiteSpace(ret.subOpenId) ? ret.openId : ret.subOpenId);
                }
                else if (_queryIng)
                {
                    // Reached with the flag still set only when the code was "0" and no handler
                    // was assigned. After a cleared flag nothing is logged.
                    LogWriter.WriteLog("OpenIdOrFaceCodeHandler委托未实现", false);
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog("QueryOpenId异常#2，", ex);
            }
        }

        /// <summary>
        /// Mirrors QueryOpenId for payments: it polls "/pay/query" under the same 60-pass and
        /// four-error limits and passes face_code to the handler instead of an openId.
        /// </summary>
        private void QueryFaceCode()
        {
            try
            {
                //轮询的返回结果
                string tempResult = string.Empty;
                string url = string.Empty;
                string data = string.Empty;
                ServerRefModel ret = new ServerRefModel();
                int err_count1 = 0;
                int total_time = 0;
                while (_queryIng)
                {
                    try
                    {
                        total_time++;
                        if (total_time > 60)
                        {
                            LogWriter.WriteLog("QueryFaceCode轮询超时(60s)", false);
                            return;
                        }
                        System.Threading.Thread.Sleep(2000);
                        // The same endpoint as PayQuery, but the result is the face code rather
                        // than the openId fields.
                        url = FSettingData.ipAddress + "/pay/query";
                        LogWriter.WriteLog("QueryFaceCode请求:" + url + "，Data:{}", false);
                        data = AESEncrypt("{}", "utf-8", key, "");
                        tempResult = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                        tempResult = AESDecrypt(tempResult, "utf-8", key, "");
                        LogWriter.WriteLog("QueryFaceCode响应：" + tempResult, false);
                        ret = HttpClient.DeserializeObject<ServerRefModel>(tempResult);
                        if (ret.code == "0")
                        {
                            break;
                        }
                        else if (ret.code == "1")
                        {
                            continue;
                        }
                        else//轮询结束
                        {
                            LogWriter.WriteLog("手动取消或识别异常", false);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        err_count1++;
                        if (err_count1 < 4)
                        {
                            LogWriter.WriteLog("FaceCode轮询失败：" + err_count1.ToString() + "次", false);
                        }
                        else
                        {
                            LogWriter.WriteErrLog("QueryFaceCode异常#1，", ex);
                            return;
                        }
                    }

                    
                }
                if (OpenIdOrFaceCodeHandler != null && ret.code == "0")
                {
                    // Only face_code is handed over, even if the reply also carries openId values.
                    OpenIdOrFaceCodeHandler(ret.face_code);
                }
                else if (_queryIng)
                {
                    LogWriter.WriteLog("OpenIdOrFaceCodeHandler委托未实现", false);
                }

            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog("QueryFaceCode异常#2，", ex);
            }
        }

        /// <summary>
        /// Posts coupon data to "/pay/coupon" in the common envelope. Status is true only for code
        /// "0".
        /// </summary>
        public override MainRefMsg<string> CouponsCommit(CouponsCommitModel CommitModel)
        {
            MainRefMsg<string> result = new MainRefMsg<string>() { status = false };
            try
            {
                FrogModelMain<CouponsCommitModel> cCommitData = new FrogModelMain<CouponsCommitModel>();
                cCommitData.Data = CommitModel;
                string url = FSettingData.ipAddress + "/pay/coupon";
                LogWriter.WriteLog("提交优惠券请求：URL:" + url + "，Data:" + HttpClient.SerializeObject(cCommitData), false);
                string data = AESEncrypt(HttpClient.SerializeObject(cCommitData), "utf-8", key, "");
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("提交优惠券响应：" + reply, false);
                ServerRefModel ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    result.MsgData = "提交优惠券出错，" + ret.message;
                }
                else
                {
                    result.status = true;
                    result.MsgData = string.Empty;
                }
                return result;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                result.MsgData = "提交优惠券异常，" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Resets the payment code on the device through "/sys/face/clean". After any decoded reply
        /// it also clears the polling flag, which ends QueryFaceCode or QueryOpenId.
        /// </summary>
        public override MainRefMsg<string> FaceCodeClean()
        {
            var mainRef = new MainRefMsg<string>();
            mainRef.status = false;
            try
            {
                string url = FSettingData.ipAddress + "/sys/face/clean";
                string data = AESEncrypt("{}", "utf-8", key, "");
                LogWriter.WriteLog("重置付款码请求：URL:" + url + "，Data:{}", false);
                string reply = Model.HttpClient.SendData(ModelType.WeiXin, url, data, null, true, 30000, 60000);
                reply = AESDecrypt(reply, "utf-8", key, "");
                LogWriter.WriteLog("重置付款码响应：" + reply, false);
                var ret = HttpClient.DeserializeObject<ServerRefModel>(reply);
                if (ret.code != "0")
                {
                    mainRef.MsgData = "重置付款码出错，" + ret.message;
                }
                else
                {
                    mainRef.status = true;
                    mainRef.MsgData = string.Empty;
                }
                // The flag is cleared even when the device returned an error code.
                _queryIng = false;
                return mainRef;
            }
            catch (Exception ex)
            {
                System.Action act = () =>
                {
                    ReSetSettingData();
                };

                act.BeginInvoke(null, null);
                mainRef.MsgData = "重置付款码异常，" + ex.Message;
                return mainRef;
            }
        }
        /// <summary>
        /// Static, so every instance and a later Init share the same initialisation data.
        /// </summary>
        private static FaceInitInfo _initInfo = null;
        /// <summary>
        /// Every request and reply passes through AESEncrypt and AESDecrypt with this value, so the
        /// device must decrypt with the same key.
        /// </summary>
        private static string key = "YOUR_DEVICE_AES_KEY";
        /// <summary>
        /// Shared by VipIdentify, PayIdentity, both pollers and the clear methods. Set to true
        /// before a poller starts and to false to stop it, and readable and writable through
        /// QueryIng.
        /// </summary>
        private static bool _queryIng = false;
    }
}
