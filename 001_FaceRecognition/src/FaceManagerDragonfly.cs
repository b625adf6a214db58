/*
 * Drives a serial-attached face-recognition payment device by turning each business request into a
 * JSON envelope and sending it through AliTinyAPI.AsyncSend2Com. Init loads device parameters
 * through LoadInitDataHandler into the shared static InitInfo, registers qtMsgCallback as the
 * native callback, clears the device and reports shop info to a web endpoint on a background
 * thread. Request methods return as soon as the send call gives back a code. Results arrive later
 * through qtMsgCallback, which forwards buyer ids, bar codes or phone numbers to
 * OpenIdOrFaceCodeHandler and stores the payment uid in _aliUid. PayIdentity empties _aliUid
 * before sending, and PayQuery or the AliUid getter read it once the callback has filled it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FaceRecognition.Model;
using FaceRecognition.Model.WXFrog;
using FaceRecognition.Common;
using System.IO;
using System.IO.Ports;
using AlipayPlus.Model;
using System.Security.Cryptography;
using System.Xml;

namespace FaceRecognition
{
    /// <summary>
    /// 支付宝蜻蜓设备
    /// </summary>
    public class FaceManagerDragonfly : FaceManagerBase
    {
        /// <summary>
        /// 支付宝uid
        /// </summary>
        private string _aliUid = string.Empty;

        /// <summary>
        /// 蜻蜓设备名
        /// </summary>
        public override string FaceDeviceName
        {
            get { return "AliDragonfly"; }
        }

        /// <summary>
        /// 设备类型
        /// </summary>
        public override ModelTypeNew FaceDeviceType
        {
            get { return ModelTypeNew.AliDragonfly; }
        }

        /// <summary>
        /// 设备初始化参数
        /// </summary>
        private static FaceInitInfo _initInfo = null;

        /// <summary>
        /// Static, so every instance shares the parameters from the most recent successful Init.
        /// Init replaces it only when the handler returned at least one pair, so a failed or empty
        /// load keeps the earlier value, which is null before the first success.
        /// </summary>
        internal static FaceInitInfo InitInfo
        {
            get { return _initInfo; }
            set { _initInfo = value; }
        }

        /// <summary>
        /// 支付宝uid
        /// </summary>
        public string AliUid
        {
            // Reading consumes the uid: the current value is returned and the field is reset to
            // empty, so a second read before the next pay/identify callback gives an empty string.
            // PayQuery reads the field directly and leaves it in place.
            get
            {
                string result = this._aliUid;
                this._aliUid = string.Empty;
                return result;
            }
            set
            {
                this._aliUid = value;
            }
        }

        /// <summary>
        /// Both handler groups must be present for status to become true. The load handler is
        /// checked first and the setting handlers only after InitInfo may already have been
        /// replaced.
        /// </summary>
        public override MainRefMsg<ServerRefModel> Init()
        {
            MainRefMsg<ServerRefModel> result = new MainRefMsg<ServerRefModel>();
            // Without a load handler nothing is loaded, no callback is registered and status is
            // not set to true.
            if (LoadInitDataHandler == null)
            {
                result.Msg = "初始化委托未实现！";
                return result;
            }

            //设备参数初始化
            List<string> paramNameList = FaceInitInfo.GetDragonflyParamName();
            // The handler receives the parameter names from FaceInitInfo.GetDragonflyParamName and
            // returns name/value pairs. A null result skips the InitInfo update altogether.
            Dictionary<string, string> initParamPairs = LoadInitDataHandler(paramNameList);
            if (initParamPairs != null)
            {
                // The pairs are copied into a fresh dictionary, adding each key only once, before
                // DicToInitData converts them.
                Dictionary<string, string> tmpParam = new Dictionary<string, string>();
                foreach (var item in initParamPairs)
                {
                    if (!tmpParam.ContainsKey(item.Key))
                    {
                        tmpParam.Add(item.Key, item.Value);
                    }
                }
                // An empty dictionary leaves InitInfo unchanged rather than replacing it with
                // blank data.
                if (tmpParam.Count > 0)
                {
                    InitInfo = FaceInitInfo.DicToInitData(tmpParam);
                }
            }

            // This check runs after InitInfo has been updated. A missing setting handler therefore
            // keeps the newly loaded parameters but skips callback registration, clearing and the
            // upload.
            if ((LoadSettingHandler == null) || (SaveSettingHandler == null))
            {
                result.Msg = "设置参数委托未实现！";
                return result;
            }

            // The delegate is stored in the static AliTinyAPI.pCbDragonfly field before
            // registration, which keeps it referenced while native code may still call it. A
            // delegate held only by a local could be garbage-collected while the native side still
            // holds its pointer.
            AliTinyAPI.pCbDragonfly = new AliTinyAPI.CallbackDelegate(qtMsgCallback);
            AliTinyAPI.SetDragonflyCallback(AliTinyAPI.pCbDragonfly);

            //清理数据
            ClearData();


            // The shop report runs on a thread-pool thread through delegate BeginInvoke, so the
            // HTTP call does not delay Init. It reads InitInfo only when it runs.
            new Action(() =>
            {
                #region 往蜻蜓接口发数据
                //向官服提交店铺信息
                UploadInfo(InitInfo.posId, InitInfo.lockNum, InitInfo.GrantUser);
                #endregion
            }).BeginInvoke(null, null);

            // Success here only means the handlers exist and the callback is registered. Neither
            // the ClearData result nor the upload outcome is reflected.
            result.status = true;
            return result;
        }

        #region 清理数据
        /// <summary>
        /// 清理数据
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> ClearData()
        {
            // Sends sys/clear with an empty JSON object as data. Failure is reported in MsgData,
            // and on an exception the settings are also reset in the background.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                // Every device command uses this envelope: target "ix", a method name and a data
                // string, serialized as one object, logged, then sent. A non-zero code from
                // AsyncSend2Com counts as failure.
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                // Data is a string field, so the JSON payload travels as an escaped string inside
                // the serialized envelope rather than as a nested object.
                mainData.Data = "{}";
                mainData.method = "sys/clear";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("清理数据请求:" + reqStr);
                // Only a send status code comes back here. Any reply from the device arrives later
                // through qtMsgCallback.
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "数据清理出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                // The settings reset is queued on a background thread, and the failure message
                // returns at once without waiting for it.
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "清理数据异常，"+ e.Message;
                return result;
            }
        }
        #endregion

        #region 提交销售明细到蜻蜓接口
        /// <summary>
        /// 提交销售明细到蜻蜓接口
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        public override MainRefMsg<string> ItemCommit(FrogModelMain<FrogItemData> Data)
        {
            // A null Data, Data.Data or items list throws inside the try. The catch turns it into
            // a failure message and queues a settings reset.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                //当销售明细数大于20 移掉之前的数据
                if (Data.Data.items.Count >= 1)
                {
                    // At most the last 20 items are kept, trimmed from the front. For example, 23
                    // items give count = -3, so the three oldest entries are removed one by one at
                    // index 0, leaving 20. With 20 or fewer items count is zero or positive and
                    // nothing is removed.
                    int count = 20 - Data.Data.items.Count;
                    //负数
                    if (count < 0)
                    {
                        // RemoveAt(0) changes the caller's own list, so the caller sees the
                        // trimmed items after this returns.
                        for (int i = 0; i < Math.Abs(count); i++)
                        {
                            Data.Data.items.RemoveAt(0);
                        }
                    }
                }

                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                // Only the inner Data.Data object is serialized as the payload; the outer
                // FrogModelMain wrapper is not sent.
                mainData.Data = HttpClient.SerializeObject(Data.Data);
                mainData.method = "item/commit";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("销售数据请求:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "发送销售数据出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "销售数据异常，" + e.Message;
                return result;
            }

        }
        #endregion

        #region 会员识别
        /// <summary>
        /// 会员识别
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> VipIdentify(string channel = "")
        {
            // The identified buyer id is not returned here. It arrives later through qtMsgCallback
            // and goes to OpenIdOrFaceCodeHandler. Unlike most commands, an exception here does
            // not queue a settings reset.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = "{}";
                mainData.method = "vip/identify";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("会员识别请求:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "会员识别出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                result.MsgData = "会员识别异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region 会员查询
        /// <summary>
        /// 会员查询
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<ServerRefModel> VipQuery()
        {
            // Only status is filled: true when the send code is 0. No ServerRefModel is attached,
            // and the query result itself is not delivered through this method.
            MainRefMsg<ServerRefModel> result = new MainRefMsg<ServerRefModel>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = "{}";
                mainData.method = "vip/query";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("会员查询请求:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code == 0)
                {
                    result.status = true;
                }
                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.Msg = "会员查询异常，"+ e.Message;
                return result;
            }
        }
        #endregion

        #region 提交会员信息
        /// <summary>
        /// 提交会员信息
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> VipCommit(VipCommitModel CommitModel)
        {
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;
            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                // The whole CommitModel is serialized as the data string under vip/commit.
                mainData.Data = HttpClient.SerializeObject(CommitModel);
                mainData.method = "vip/commit";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("提交会员信息请求:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "提交会员信息出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "提交会员信息异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region 刷脸支付
        /// <summary>
        /// 刷脸支付
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> PayIdentity(int PayMode = 1, string channel = "")
        {
            // The request is the same for every PayMode and channel value. The uid and bar code
            // come back through the pay/identify branch of qtMsgCallback.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = "{}";
                mainData.method = "pay/identify";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("人脸支付请求:" + reqStr);
                // 新的一笔支付：清掉上一位顾客的uid
                _aliUid = string.Empty;
                // The uid is emptied before the send, not after. A callback for this payment that
                // arrives quickly therefore cannot be wiped by the reset.
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "人脸支付出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "人脸支付异常，"+ e.Message;
                return result;
            }
        }
        #endregion

        #region 获取支付UID
        /// <summary>
        /// 获取支付UID
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> PayQuery()
        {
            // Reads _aliUid without clearing it, so repeated calls return the same uid until the
            // next PayIdentity or an AliUid read. A whitespace-only uid counts as empty, and the
            // uid is returned in UidOrFaceCode rather than MsgData.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(_aliUid))
                {
                    result.status = true;
                    result.UidOrFaceCode = _aliUid;
                }
                else
                {
                    result.Msg = "UID为空，请检查支付是否成功";
                }

                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "人脸支付查询异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region 更新蜻蜓APK
        /// <summary>
        /// 更新蜻蜓APK
        /// </summary>
        /// <param name="Path"></param>
        public override void UpdateAPK(string Path, string ApkVersion)
        {

        }
        #endregion

        #region 会员充值明细
        /// <summary>
        /// 会员充值明细
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> VipCharge(FrogChargeInfo Data)
        {
            // The whole FrogChargeInfo is serialized as data under the vip/recharge method, with
            // the same send-code and exception handling as the other commands.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = HttpClient.SerializeObject(Data);
                mainData.method = "vip/recharge";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("会员充值请求:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "发送数据出错";
                    return result;
                }


                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "会员充值异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region AESEncrypt AESDecrypt
        /// <summary>
        /// Static default key text. AESEncrypt and AESDecrypt take their own key parameter, which
        /// shadows this field inside them.
        /// </summary>
        private static string key = "YOUR_AES_KEY";
        /// <summary>
        /// Derives a 32-byte AES-256 key by padding the key text with spaces to 32 characters,
        /// taking the first 32 encoded bytes and hashing them with SHA-256. For example, key "abc"
        /// becomes "abc" plus 29 spaces before hashing. A key longer than 32 characters only
        /// contributes its first 32 bytes.
        /// </summary>
        private string AESEncrypt(string toEncrypt, string charset, string key, string vector)
        {
            var keyBytes = System.Text.Encoding.GetEncoding(charset).GetBytes(key.PadRight(32, ' '));
            var keyBuf = new byte[32];

            Array.Copy(keyBytes, keyBuf, keyBuf.Length);

            var sha256 = new SHA256CryptoServiceProvider();
            keyBuf = sha256.ComputeHash(keyBuf);

            // The IV is 16 zero bytes when vector is null or empty. Otherwise it is the first 16
            // bytes of the vector text padded with spaces to 16 characters.
            var vectorBytes = new byte[16];
            if (string.IsNullOrEmpty(vector))
            {
                Array.Clear(vectorBytes, 0, 16);
            }
            else
            {
                Array.Copy(System.Text.Encoding.GetEncoding(charset).GetBytes(vector.PadRight(vectorBytes.Length, ' ')), vectorBytes, vectorBytes.Length);
            }

            var aes = new AesCryptoServiceProvider();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            var cTransform = aes.CreateEncryptor(keyBuf, vectorBytes);
            var toEncryptArray = System.Text.Encoding.GetEncoding(charset).GetBytes(toEncrypt);

            // CBC with PKCS7 always adds padding. Output length is the input byte count rounded up
            // to the next multiple of 16, plus a full block when it already is one: 20 bytes
            // become 32, and 16 bytes also become 32. The cipher bytes are returned as Base64.
            var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// Reverses AESEncrypt with the same key and IV derivation. It Base64-decodes, decrypts
        /// with CBC/PKCS7, decodes with charset and strips trailing NUL characters. Invalid Base64
        /// throws FormatException, and a padding mismatch from the wrong key or IV typically throws
        /// CryptographicException.
        /// </summary>
        private string AESDecrypt(string txt, string charset, string key, string vector)
        {
            var keyBytes = System.Text.Encoding.GetEncoding(charset).GetBytes(key.PadRight(32, ' '));
            var keyBuf = new byte[32];

            Array.Copy(keyBytes, keyBuf, keyBuf.Length);

            var sha256 = new SHA256CryptoServiceProvider();
            keyBuf = sha256.ComputeHash(keyBuf);

            var vectorBytes = new byte[16];
            if (string.IsNullOrEmpty(vector))
            {
                Array.Clear(vectorBytes, 0, 16);
            }
            else
            {
                Array.Copy(System.Text.Encoding.GetEncoding(charset).GetBytes(vector.PadRight(vectorBytes.Length, ' ')), vectorBytes, vectorBytes.Length);
            }

            var toDecryptArray = Convert.FromBase64String(txt);
            var aes = new AesCryptoServiceProvider();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            var cTransform = aes.CreateDecryptor(keyBuf, vectorBytes);
            var resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);

            return System.Text.Encoding.GetEncoding(charset).GetString(resultArray).TrimEnd('\0');
        }
        #endregion

        #region 上传店铺信息到官服
        /// <summary>
        /// Builds a GET query from the lock number, the user name (a fixed default when empty), the
        /// pos id, fixed product and version labels and the current local time. It sends the query
        /// and discards the response text. Every exception is swallowed, so a failed report never
        /// reaches Init.
        /// </summary>
        private void UploadInfo(string posId, string lockNum, string User)
        {
            try
            {
                string product = "慧眼识人";
                string no = lockNum;
                string userName = User;
                if (string.IsNullOrEmpty(userName))
                {
                    userName = "测试";
                }
                string posNo = posId;
                string version = "思迅windows";

                string operdate;
                DateTime now = System.DateTime.Now;
                // 24-hour local time down to milliseconds, so two reports in the same second still
                // carry different operdate values.
                operdate = now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string url = string.Format("http://online.vendor.example/api/online4/index?no={0}&username={1}&posno={2}&product={3}&version={4}&operdate={5}", no, userName, posNo, product, version, operdate);

                this.GetHttpResponse(url);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Performs a synchronous GET and reads the whole body as UTF-8. GetResponse throws
        /// WebException on network failure or an error status, which UploadInfo catches.
        /// </summary>
        private string GetHttpResponse(string url)
        {
            var request = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
            request.Method = "GET";
            request.ContentType = "text/html;charset=UTF-8";

            var response = request.GetResponse() as System.Net.HttpWebResponse;
            System.IO.Stream myResponseStream = response.GetResponseStream();
            System.IO.StreamReader myStreamReader = new System.IO.StreamReader(myResponseStream, Encoding.GetEncoding("utf-8"));
            string retString = myStreamReader.ReadToEnd();
            myStreamReader.Close();
            myResponseStream.Close();

            return retString;
        }
        #endregion
        #region 获取文件二进制
        /// <summary>
        /// Returns an empty array for a missing file, otherwise a buffer sized to the file length
        /// filled from the file stream.
        /// </summary>
        private byte[] File2Bytes(string path)
        {
            if (!File.Exists(path))
            {
                return new byte[] { };
            }
            FileInfo fi = new FileInfo(path);
            byte[] buff = new byte[fi.Length];

            FileStream fs = fi.OpenRead();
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
            // Extracts AndroidManifest.xml from the APK, a zip archive, into a file of that name
            // in the current directory. It then parses the binary XML with AndroidXmlReader and
            // returns the first android:versionName attribute found on any element.
            string putPath = "AndroidManifest.xml";
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(path))
            {
                using (var stream = zip[putPath].OpenReader())
                {
                    using (var fStream = File.Create(putPath, (int)stream.Length))
                    {
                        byte[] readByte = new byte[stream.Length];
                        // 一次Read可能只读到一部分
                        readByte = new BinaryReader(stream).ReadBytes(readByte.Length);
                        fStream.Write(readByte, 0, readByte.Length);
                    }
                }
            }
            // Reads the extracted manifest back into memory. An empty extraction throws
            // IOException instead of falling back to the default version.
            byte[] fileBytes = File.ReadAllBytes(putPath);
            if (fileBytes.Length == 0)
            {
                throw new IOException("Empty file");
            }
            using (MemoryStream input = new MemoryStream(fileBytes))
            {
                AndroidXml.AndroidXmlReader axml = new AndroidXml.AndroidXmlReader(input);
                while (axml.Read())
                {
                    System.Xml.XmlNodeType type = axml.NodeType;
                    if (type == System.Xml.XmlNodeType.Element)
                    {
                        for (int i = 0; i < axml.AttributeCount; i++)
                        {
                            axml.MoveToAttribute(i);
                            if (axml.Name == "android:versionName")
                            {
                                // The extracted manifest is deleted before the found version is
                                // logged and returned.
                                File.Delete(putPath);
                                LogWriter.WriteLog("apk版本号：" + axml.Value);
                                return axml.Value;
                            }
                        }
                        // Moves the reader from the last attribute back to its element so the next
                        // Read continues with the following node.
                        axml.MoveToElement();
                    }
                }
            }
            // Default returned when no element carries android:versionName.
            return "1.0.0";
        }

        /// <summary>
        /// 比较版本号
        /// </summary>
        /// <param name="ver1"></param>
        /// <param name="ver2"></param>
        /// <returns>如果ver1>ver2，返回1。如果ver1=ver2，返回0。如果ver1<ver2，返回-1</returns>
        private int CompareVersion(string ver1, string ver2)
        {
            // Compares dot-separated numeric segments from left to right. 1.2.10 vs 1.2.9 gives 1
            // at the third segment because 10 > 9. 1.2.0 vs 1.2 gives 1 through the length check
            // inside the loop, while 1.2 vs 1.2.0 gives -1 after the loop. A non-numeric segment
            // in either version at a compared position gives -1.
            var ver1Array = ver1.Split('.');
            var ver2Array = ver2.Split('.');
            for (var i = 0; i < ver1Array.Length; i++)
            {
                if (i >= ver2Array.Length)
                {
                    return 1;
                }
                else
                {
                    var ver1Num = 0;
                    var ver2Num = 0;
                    if (!int.TryParse(ver1Array[i], out ver1Num) || !int.TryParse(ver2Array[i], out ver2Num))
                    {
                        return -1;
                    }
                    if (ver1Num > ver2Num)
                    {
                        return 1;
                    }
                    else if (ver1Num < ver2Num)
                    {
                        return -1;
                    }
                }
            }
            //前面各段相同时，段数少的版本小
            return ver1Array.Length < ver2Array.Length ? -1 : 0;
        }
        #endregion

        #region 清会员
        /// <summary>
        /// 清会员
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> ClearVipData()
        {
            // Same envelope and error handling as ClearData, with method sys/clear/vip.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = "{}";
                mainData.method = "sys/clear/vip";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("清会员:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "清会员出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "清会员异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region 清明细
        /// <summary>
        /// 清明细
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> ClearListData()
        {
            // Same envelope and error handling as ClearData, with method sys/clear/list.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = "{}";
                mainData.method = "sys/clear/list";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("清明细:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "清明细出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "清明细异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region 刷脸按钮置灰
        /// <summary>
        /// 刷脸按钮置灰
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> FaceDisable()
        {
            // Sends sys/face/disable and then queues a device cancel.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = "{}";
                mainData.method = "sys/face/disable";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("刷脸按钮置灰:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                // The cancel is queued whatever the send code was, so a pending identify is
                // cancelled even when the disable command itself failed.
                this.DragonflyCancel();
                if (code != 0)
                {
                    result.MsgData = "刷脸按钮置灰出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "刷脸按钮置灰异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region 提交优惠券到蜻蜓接口
        /// <summary>
        /// 提交优惠券到蜻蜓接口
        /// </summary>
        /// <param name="CommitModel"></param>
        /// <returns></returns>
        public override MainRefMsg<string> CouponsCommit(CouponsCommitModel CommitModel)
        {
            // The whole CouponsCommitModel is serialized as data under the pay/coupon method.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = HttpClient.SerializeObject(CommitModel);
                mainData.method = "pay/coupon";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("提交优惠券请求:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "提交优惠券出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                new Action(() =>
                {
                    //重置配置文件
                    this.ReSetSettingData();
                }).BeginInvoke(null, null);

                result.MsgData = "提交优惠券异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region 开启查询手机号  查询支付宝支付会员
        /// <summary>
        /// 开启查询手机号
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> PhoneQueryOpen()
        {
            // The phone number arrives later through the phonequery/open branch of qtMsgCallback.
            // An exception here returns a message but does not queue a settings reset.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = "{}";
                mainData.method = "phonequery/open";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("查询手机号请求:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "查询手机号出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                result.MsgData = "查询手机号异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region 取消查询手机号
        /// <summary>
        /// 取消查询手机号
        /// </summary>
        /// <returns></returns>
        public override MainRefMsg<string> PhoneQueryClose()
        {
            // Mirrors PhoneQueryOpen with method phonequery/close. No branch in qtMsgCallback
            // forwards anything for this method.
            MainRefMsg<string> result = new MainRefMsg<string>();
            result.status = false;

            try
            {
                #region 组字符串
                DragonflyModelMain<string> mainInfo = new DragonflyModelMain<string>();
                mainInfo.target = "ix";
                ContentData<string> mainData = new ContentData<string>();
                mainData.Data = "{}";
                mainData.method = "phonequery/close";
                mainInfo.content = mainData;
                string reqStr = HttpClient.SerializeObject(mainInfo);
                #endregion

                LogWriter.WriteLog("取消查询手机号请求:" + reqStr);
                int code = AliTinyAPI.AsyncSend2Com(100, reqStr);

                if (code != 0)
                {
                    result.MsgData = "取消查询手机号出错";
                    return result;
                }

                result.status = true;
                result.MsgData = string.Empty;
                return result;
            }
            catch (Exception e)
            {
                result.MsgData = "取消查询手机号异常，" + e.Message;
                return result;
            }
        }
        #endregion

        #region 串口接收数据事件
        /// <summary>
        /// 串口接收数据事件
        /// </summary>
        private void qtMsgCallback(int tinyCmdType, StringBuilder info)
        {
            // Called from the native layer with the device's message. The message is logged first,
            // then parsed as DragonflyRefModel, and dispatch depends only on content.method. It
            // goes ahead only when content.status is "0" and content.data is present.
            LogWriter.WriteLog("接收到回调信息：" + info.ToString());
            try
            {
                // A null or malformed message, or a missing content object, throws here. The catch
                // logs it and nothing is forwarded.
                DragonflyRefModel model = HttpClient.DeserializeObject<DragonflyRefModel>(info.ToString());
                if (model.content.data != null && model.content.status == "0")
                {
                    if (model.content.method == "vip/identify")
                    {
                        // For member identification the buyer id itself goes to
                        // OpenIdOrFaceCodeHandler.
                        FaceManagerBase.OpenIdOrFaceCodeHandler(model.content.data.buyerId);
                    }
                    else if (model.content.method == "pay/identify")
                    {
                        // For payment results the buyer id is kept in _aliUid for PayQuery and
                        // AliUid, or emptied when absent. The bar code is what goes to
                        // OpenIdOrFaceCodeHandler.
                        _aliUid = (string.IsNullOrEmpty(model.content.data.buyerId)) ? string.Empty : model.content.data.buyerId;

                        FaceManagerBase.OpenIdOrFaceCodeHandler(model.content.data.barCode);
                    }
                    else if (model.content.method == "phonequery/open")
                    {
                        // For phone queries the phone number is forwarded through the same handler
                        // used for ids and face codes.
                        FaceManagerBase.OpenIdOrFaceCodeHandler(model.content.data.phoneNo);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors stay inside the callback and are only logged, so a bad message does not
                // propagate back into the native caller.
                LogWriter.WriteErrLog("串口回调异常", e);
            }
        }


        private static Action cancelAction;
        /// <summary>
        /// 蜻蜓取消操作  只适用于 会员识别  支付识别
        /// </summary>
        private void DragonflyCancel()
        {
            // Calls AsyncSend2Com with 5 and an empty payload on a thread-pool thread. The caller
            // does not wait for it and its send code is not checked.
            new Action(() =>
            {
                LogWriter.WriteLog("蜻蜓控制台取消");
                AliTinyAPI.AsyncSend2Com(5, string.Empty);
            }).BeginInvoke(null, null);
        }
        #endregion

    }
}
