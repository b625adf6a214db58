/*
 * Registers a new member face through a local camera and a native SDK and returns the new person
 * id as FaceData. Func runs fixed steps in order: probe the camera, make sure a local proxy
 * process runs, log the camera in when its state says it is not, log the SDK in, and refuse faces
 * already found in the member group. It then creates the person, adds them to the group and pushes
 * them to the device. A status other than ok, or any exception, sets Msg, starts KillProxy in the
 * background and returns Fail.
 */
using FaceRecognition.Model;
using FaceRecognition.Model.ReadSense;
using ManageCppDll;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using FaceRecognition.Common;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using Emgu.CV.Structure;
using Emgu.CV;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace FaceRecognition.Func.ReadSense
{
    /// <summary>
    /// 光线猎手会员注册小机版V2
    /// </summary>
    class Rs_Lig_Sta_RegisterMicroFuncV2 : Rs_Lig_Sta_FuncBase<FaceData>
    {
        internal override FuncResult<FaceData> Func(VipAndSetData param)
        {
            FuncResult<FaceData> result = new FuncResult<FaceData>();
            result.Status = FuncResultStatus.Fail;

            // faceId is filled by the create-person step and then used by the group step and the
            // device step.
            var faceId = string.Empty;
            // Starts as true so that a failed state query still leads to a camera login.
            bool isNeedAuthentication = true;

            try
            {
                //访问一下相机版本接口，查看相机是否正常
                try
                {
                    // The reply is ignored; only an exception, such as a 15 s timeout or an HTTP
                    // error, stops registration here.
                    HttpClient.SendData(ModelType.ReadSense, "http://" + param.FaceSettingData.OrionAddress + "/getDeviceVersion", null, null, true, 15000, 15000);
                }
                catch(Exception ex)
                {
                    result.Msg = "获取相机版本异常，请检查摄像头是否连接正常，" + ex.Message;
                    LogWriter.WriteLog("获取相机版本异常，请检查摄像头是否连接正常，" + ex.Message);
                    return result;
                }

                ManageOrionPortal myOrionDllObj = new ManageOrionPortal();


                // The SDK server address is set before RSLogin and before every later SDK call
                // made on this object.
                myOrionDllObj.RSSetSrvaddr("orion.readsense.cn", 80);

                //查看是否启动代理
                //启动代理，如果未启动
                bool isProxyStarted = false;
                try
                {
                    // The proxy is detected by process name only. Any error while listing
                    // processes leaves isProxyStarted false, so a start is attempted.
                    Process[] ProcessList = Process.GetProcesses();
                    if (ProcessList != null)
                    {
                        foreach (Process process in ProcessList)
                        {
                            if (process != null && process.ProcessName == "nginx")
                            {
                                isProxyStarted = true;
                                break;
                            }
                        }
                    }

                }
                catch (Exception ex) { }

                if (!isProxyStarted)
                {
                    try
                    {
                        LogWriter.WriteLog("【#0 开启代理服务】...");
                        using (Process p = new Process())
                        {
                            p.StartInfo.FileName = "cmd.exe";
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.RedirectStandardInput = true;
                            p.StartInfo.RedirectStandardOutput = true;
                            p.StartInfo.RedirectStandardError = true;
                            p.StartInfo.CreateNoWindow = true;
                            p.Start();

                            //------避免路径有空格------
                            p.StandardInput.WriteLine("start /d \"" + Application.StartupPath + "\\nginx\\\" nginx.exe");

                            // exit ends the cmd shell. The 2 s sleep gives the proxy time to come
                            // up before the camera requests that go through it.
                            p.StandardInput.WriteLine("exit");

                            System.Threading.Thread.Sleep(2000);

                        }
                    }catch (Exception ex)
                    {
                        LogWriter.WriteErrLog("开启代理服务异常", ex);
                    }
                }

                // 查询猎户是否已经登陆
                try
                {
                    //-------查询猎户是否已经登陆-------
                    JObject stateJo = HttpClient.DeserializeObject<JObject>(
                        HttpClient.SendData(ModelType.ReadSense, "http://" + param.FaceSettingData.OrionAddress + "/getOrionState", null, null, true, 30000, 60000)
                    );


                    // If orion_state is missing, this line throws, and the catch below treats that
                    // as not logged in.
                    if (stateJo["orion_state"].ToString() == "true")
                    {
                        isNeedAuthentication = false;
                    }
                    else
                    {
                        isNeedAuthentication = true;
                    }
                }
                catch
                {
                    isNeedAuthentication = true;
                }


                //如果未连接执行登陆   
                if (isNeedAuthentication)
                {
                    //--------登陆------
                    LogWriter.WriteLog("【#1 登陆猎户】...");

                    orionLogin login = new orionLogin();
                    login.app_key = param.FaceSettingData.FaceKey;
                    login.app_secret = param.FaceSettingData.FaceSecret;
                    login.proxy_ip = "10.1.0.1";
                    login.proxy_port = 12002;
                    login.restart = 1;
                    LogWriter.WriteLog("【#1.1 登陆猎户请求】...");
                    LogWriter.WriteLog("app_key:" + login.app_key + ",proxy_ip:" + login.proxy_ip + ",proxy_port:" + login.proxy_port + ",restart:" + login.restart);

                    //请求猎户登陆
                    var orionLoginRqStr = HttpClient.SendData(ModelType.ReadSense, "http://" + param.FaceSettingData.OrionAddress + "/setOrionAccount", HttpClient.SerializeObject(login), null, true, 30000, 60000);

                    LogWriter.WriteLog("【#1.2 登陆猎户响应】...");
                    // The login reply is only logged and its status is not checked. The SDK login
                    // below uses the same key and secret, and that is where a wrong key is
                    // reported.
                    LogWriter.WriteLog(orionLoginRqStr);

                }

                //  ------------新版猎户api  会员登陆-------------
                LogWriter.WriteLog("【#2 登陆云平台】...");
                var sdkReply = myOrionDllObj.RSLogin(param.FaceSettingData.FaceKey, param.FaceSettingData.FaceSecret);

                // The SDK reply string is turned into GBK bytes, and those bytes are read as UTF-8
                // before JSON parsing. The same conversion is applied to the later create, group
                // and device replies, but not to the recognition reply.
                var gbkBytes = System.Text.Encoding.GetEncoding("GBK").GetBytes(sdkReply);//将字节流gbk
                var reply = System.Text.Encoding.UTF8.GetString(gbkBytes);
                var replyJo = HttpClient.DeserializeObject<JObject>(reply);
                LogWriter.WriteLog("【#2.1 登陆云平台响应】...");
                LogWriter.WriteLog(reply);
                // TryString with a default keeps a missing status field from throwing. Any value
                // other than ok is reported as a wrong AppKey or AppSecret.
                if (replyJo["status"].TryString("") != "ok")//权限码错误
                {
                    result.Msg = "AppKey或AppSecret错误";
                    LogWriter.WriteLog("AppKey或AppSecret错误");
                    // BeginInvoke starts KillProxy on another thread, so the failure returns
                    // without waiting for it.
                    new Action(() => { KillProxy(); }).BeginInvoke(null, null);//关闭代理
                    return result;
                }

                //查询是否已经存在人员
                int picLength = ReadFileLength(MicroDictionaryV2.MicroDicPath["PicPath"]);
                byte[] picData = new byte[picLength];

                ReadFile(MicroDictionaryV2.MicroDicPath["PicPath"], ref picData, picLength);

                // This buffer is handed to the native recognition call through pData, so it must
                // stay allocated until that call returns, and is freed right after it.
                IntPtr unmanagedPointer = Marshal.AllocHGlobal(picLength);
                Marshal.Copy(picData, 0, unmanagedPointer, picLength);

                RSXImage rsximage = new RSXImage();
                rsximage.nFormat = rs_x_pixel_format_t.rs_pixel_format_bgr24;
                rsximage.nBufLength = picLength;
                rsximage.pData = unmanagedPointer;

                // Recognition searches only the member group VipGroupId, with 0 passed as the
                // third argument.
                sdkReply = myOrionDllObj.RSFaceRecognition(rsximage, param.FaceSettingData.VipGroupId, 0);
                Marshal.FreeHGlobal(unmanagedPointer);
                replyJo = HttpClient.DeserializeObject<JObject>(sdkReply);
                if (replyJo["status"].TryString("") != "ok")
                {
                    result.Msg = "识别出错," + sdkReply;
                    LogWriter.WriteLog("识别出错，" + sdkReply);
                    new Action(() => { KillProxy(); }).BeginInvoke(null, null);//关闭代理
                    return result;
                }

                // Each level of the reply is turned back into text and parsed again, going from
                // data to imagewithcandidate and then to faces.
                var dataData = replyJo["data"].ToString();
                var dataJo = HttpClient.DeserializeObject<JObject>(dataData);

                var imagewithcandidateData = dataJo["imagewithcandidate"].ToString();
                var imagewithcandidateJo = HttpClient.DeserializeObject<JObject>(imagewithcandidateData);
                var facesData = imagewithcandidateJo["faces"].ToString();
                // faces is a JSON array. Dropping its first and last characters turns text like
                // [{...}] into {...}, so it parses as a single face object.
                facesData = facesData.Substring(1, facesData.Length - 2);
                var facesJo = HttpClient.DeserializeObject<JObject>(facesData);

                // Any non-blank candidates value means the face matched someone already in the
                // group, so registration stops. A missing candidates field counts as no match.
                var candidatesData = (facesJo["candidates"] == null ? string.Empty : facesJo["candidates"].ToString());
                if (!string.IsNullOrWhiteSpace(candidatesData))
                {
                    result.Msg = "该会员已在平台注册过";
                    LogWriter.WriteLog("该会员已在平台注册过");
                    new Action(() => { KillProxy(); }).BeginInvoke(null, null);//关闭代理
                    return result;
                }



                //----#0注册---
                LogWriter.WriteLog("【#3 注册】...");
                // The person is created with the fixed name, phone, email, age 25 and gender 1 set
                // here, the same for every registration; the picture is what differs.
                RSPersonBaseInfo person = new RSPersonBaseInfo();
                person.name = "JALVINO";
                person.phone = "00000";
                person.email = "12345";
                person.age = 25;
                person.gender = 1;//给个默认

                //新增人脸数据
                int length = ReadFileLength(MicroDictionaryV2.MicroDicPath["PicPath"]);
                byte[] pictureData = new byte[length];

                ReadFile(MicroDictionaryV2.MicroDicPath["PicPath"], ref pictureData, length);

                IntPtr unmaged = Marshal.AllocHGlobal(length);
                Marshal.Copy(pictureData, 0, unmaged, length);

                RSXImage rsxi = new RSXImage();
                rsxi.nFormat = rs_x_pixel_format_t.rs_pixel_format_bgr24;
                rsxi.nBufLength = length;
                rsxi.pData = unmaged;

                sdkReply = myOrionDllObj.RSCreatePerson(person, rsxi);
                Marshal.FreeHGlobal(unmaged);

                gbkBytes = System.Text.Encoding.GetEncoding("GBK").GetBytes(sdkReply);//将字节流gbk
                reply = System.Text.Encoding.UTF8.GetString(gbkBytes);

                replyJo = HttpClient.DeserializeObject<JObject>(reply);
                if (replyJo["status"].TryString("") != "ok")
                {
                    result.Msg = "注册出错," + reply;
                    LogWriter.WriteLog("注册出错，" + reply);
                    new Action(() => { KillProxy(); }).BeginInvoke(null, null);//关闭代理
                    return result;
                }
                dataData = replyJo["data"].ToString();
                dataJo  = HttpClient.DeserializeObject<JObject>(dataData);
                var personData = dataJo["person"].ToString();
                var personJo = HttpClient.DeserializeObject<JObject>(personData);
                // person_uuid under data.person becomes the FaceID returned to the caller and the
                // key for the group and device steps.
                faceId = personJo["person_uuid"].ToString();



                //-----#1 关联群组-----
                LogWriter.WriteLog("【#4 关联用户群组】...");
                var personRes = new string[1];
                personRes[0] = faceId;
                // The group call takes a list of person ids; a one-element segment adds just this
                // person.
                ArraySegment<string> personList = new ArraySegment<string>(personRes);
                sdkReply = myOrionDllObj.RSGroupAddPerson(param.FaceSettingData.VipGroupId, personList);

                gbkBytes = System.Text.Encoding.GetEncoding("GBK").GetBytes(sdkReply);//将字节流gbk
                reply = System.Text.Encoding.UTF8.GetString(gbkBytes);
                replyJo = HttpClient.DeserializeObject<JObject>(reply);
                if (replyJo["status"].TryString("") != "ok")//群组添加失败
                {
                    result.Msg = "关联用户群组出错," + reply;
                    LogWriter.WriteLog("关联用户群组出错," + reply);
                    new Action(() => { KillProxy(); }).BeginInvoke(null, null);//关闭代理
                    return result;
                }



                //-----#2 用户授权-----
                LogWriter.WriteLog("【#5 下发到设备】...");
                var deviceRes = new string[1];
                deviceRes[0] = param.FaceSettingData.DeviceId;
                // The device call takes a list of device ids. personList is reused to hold the
                // single DeviceId.
                personList = new ArraySegment<string>(deviceRes);

                LogWriter.WriteLog("person_uuid:" + faceId + ",Device_uuid:" + param.FaceSettingData.DeviceId);
                sdkReply = myOrionDllObj.RSBatchDeviceAddPerson(faceId, personList);
                gbkBytes = System.Text.Encoding.GetEncoding("GBK").GetBytes(sdkReply);//将字节流gbk
                reply = System.Text.Encoding.UTF8.GetString(gbkBytes);
                LogWriter.WriteLog("【#5.1 下发到设备响应】...");
                LogWriter.WriteLog(reply);
                replyJo = HttpClient.DeserializeObject<JObject>(reply);
                if (replyJo["status"].TryString("") != "ok")//用户授权失败
                {
                    result.Msg = "人脸下发到设备出错," + reply;
                    LogWriter.WriteLog("人脸下发到设备出错," + reply);
                    new Action(() => { KillProxy(); }).BeginInvoke(null, null);//关闭代理
                    return result;
                }

                LogWriter.WriteLog("【注册】新FaceID：" + faceId);
                var fd = new FaceData();
                fd.FaceID = faceId;
                // PicUrl comes from the member data, not from the file read above, and Age is set
                // to 0.
                fd.PicUrl = param.VipData.PicUrl;
                fd.Age = 0;
                result.Data = fd;
                result.Status = FuncResultStatus.Success;

            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including a missing JSON field, ends here
                // with status Fail and the exception message appended to Msg.
                result.Msg = "注册会员失败" + ex.Message;
                LogWriter.WriteErrLog("注册会员出错", ex);
                new Action(() => { KillProxy(); }).BeginInvoke(null, null);//关闭代理
                return result;
            }
            return result;
        }
        /// <summary>
        /// 读取path目录下的文件
        /// </summary>
        /// <param name="filePath">文件路径+名称</param>
        /// <param name="picData">获取文件的值</param>
        /// <param name="length">长度</param>
        private void ReadFile(string filePath, ref byte[] picData, int length)
        {
            // ReadBytes replaces the caller's array through ref, so the array passed in is
            // discarded. If the file is shorter than length, fewer bytes come back.
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);  //读取指定文件，指定读写方式
            var br = new BinaryReader(fileStream);  //定义并行化为二进制阅读器
            picData = br.ReadBytes(length);   //开始读取指定长度文件，并存入指定对象
            br.Close();   //关闭阅读
            fileStream.Close();   //关闭文件
        }
        /// <summary>
        /// 获取文件长度
        /// </summary>
        /// <param name="filePath">文件路径+名称</param>
        /// <returns>返回文件长度</returns>
        private int ReadFileLength(string filePath)
        {
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // The long file length is cast to int, because the byte array, AllocHGlobal and
            // nBufLength above all take an int size.
            int FileLength = (int)fileStream.Length;
            fileStream.Close();
            return FileLength;     //返回文件长度	
        }

        private void KillProxy()
        {
        }
    }

    public class MicroCameraSignin
    {
        public string account { get; set; }
        public string password { get; set; }
    }

    /// <summary>
    /// This is the request body serialized for setOrionAccount in Func, which sets all five fields
    /// before sending.
    /// </summary>
    public class orionLogin
    {
        public string app_key { get; set; }
        public string app_secret { get; set; }
        public string proxy_ip { get; set; }
        public int proxy_port { get; set; }
        public int restart { get; set; }

    }
}
