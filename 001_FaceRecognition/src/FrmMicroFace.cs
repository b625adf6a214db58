/*
 * Shows a live camera preview, picks the first detected face in each frame and sends that face for
 * recognition through a native face portal library. Load logs in with SettingData and starts a
 * capture thread. The capture library then calls LocalCallBackFun for each frame: it crops the
 * face into MatImage, draws the box, scales the frame into framResize for pic_face, and may start
 * the auto-recognition and second-screen mirror threads. A recognition request saves the crop to
 * disk, reloads it, stores it in MicroDictionary and calls PortalRecognition on a pool thread.
 * CallBack then fills ResultData on the UI thread and may close the form through btnCancel_Click,
 * which stops the capture, logs out and aborts the worker threads. m_stopped, Waiting and
 * frameLock are shared by all these threads, and SettingData and Isreg must be set before the form
 * loads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FaceRecognition.Model;
using System.Threading;
using RSFaceSDK;
using Emgu.CV;
using Emgu.CV.CvEnum;
using System.Runtime.InteropServices;
using System.IO;
using Emgu.CV.Structure;
using FaceRecognition.Common;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Management;
using FaceRecognition.Properties;
using System.Runtime.ExceptionServices;


namespace FaceRecognition
{
    /// <summary>
    ///     人脸识别窗口
    /// </summary>
    public partial class FrmMicroFace : Form
    {
        //微人脸接口
        #region 微人脸
        [DllImport("FacePortal.dll", EntryPoint = "rsFacePortalLogin", CallingConvention = CallingConvention.StdCall)]
        protected static extern int rsFacePortalLogin(out IntPtr rsHandle, ref RSFaceSDK_EX.admin_s admin);

        /// <summary>
        /// Takes the session handle by ref. btnCancel_Click passes rsHandle, which Load filled at
        /// login, and calls this even when the login failed.
        /// </summary>
        [DllImport("FacePortal.dll", EntryPoint = "rsFacePortalLogout", CallingConvention = CallingConvention.StdCall)]
        protected static extern int rsFacePortalLogout(ref IntPtr rsHandle);
        #endregion
        #region 全局参数
        /// <summary>
        /// Native session handle written by rsFacePortalLogin in Load and passed to
        /// PortalRecognition and to logout. It stays IntPtr.Zero until Load runs.
        /// </summary>
        IntPtr rsHandle;
        /// <summary>
        /// Records whether the login call returned 0.
        /// </summary>
        bool isLoginOK;
        /// <summary>
        /// Created anew each time the camera starts, with LocalCallBackFun as its frame callback.
        /// Unit is called on it once the capture loop ends.
        /// </summary>
        RSFaceCaptureSDK faceCapture;
        /// <summary>
        /// Descriptor of the most recent raw frame from the capture callback. DoubleRec tests it
        /// before encoding a frame.
        /// </summary>
        LPXImage image;
        /// <summary>
        /// The whole frame, with the face box drawn, scaled to the size of pic_face. SwapFrame
        /// replaces it on every callback, and DoubleRec reads it under frameLock.
        /// </summary>
        Mat framResize;
        /// <summary>
        /// Guards MatImage and framResize: the frame callback frees the Mat it replaces, and the
        /// other threads copy their bitmap under the same lock.
        /// </summary>
        readonly object frameLock = new object();
        /// <summary>
        /// Thread running FaceUsbDataProcess. A new one is created each time the camera is switched
        /// on.
        /// </summary>
        Thread m_thread = null;
        /// <summary>
        /// The delegate is held in a field so it stays referenced while native code can still call
        /// it. An unreferenced delegate could be garbage collected under the library.
        /// </summary>
        CapFrameCallBackFun CapFrameCall = null;
        /// <summary>
        /// Bound to CallBack in Load. The recognition worker invokes it from a pool thread with a
        /// person id or an empty string, so it must be set before any request runs.
        /// </summary>
        Action<string> callBack;
        /// <summary>
        /// GCHandle that wraps this form. FaceUsbDataProcess allocates it, and LocalCallBackFun
        /// rebuilds it from the context pointer it receives.
        /// </summary>
        GCHandle handle;
        /// <summary>
        /// True means the camera is off. It starts true, so the first btn_open_Click starts the
        /// capture, and every worker loop polls it to know when to leave.
        /// </summary>
        bool m_stopped = true;
        /// <summary>
        /// Cropped face region of the current frame, or null when no face is seen. btn_recog_Click
        /// does nothing while it is null.
        /// </summary>
        Mat MatImage;
        /// <summary>
        /// Return code of the latest PortalRecognition call. CallBack fills ResultData only when it
        /// is 0.
        /// </summary>
        int RetValue;
        /// <summary>
        /// MD5 of a fresh GUID, made once per request. It is the key in MicroDicMat and the
        /// fallback value for FaceID and PicUrl.
        /// </summary>
        string strGUID;
        /// <summary>
        /// The capture_at value from the SDK for the current face. It is null when no face is in
        /// the frame and is sent along with each recognition request.
        /// </summary>
        string capture_at = string.Empty;
        /// <summary>
        /// Created in the constructor, so ResultData is never null, even when the form closes
        /// without any recognition.
        /// </summary>
        FaceData _resultData;
        #endregion
        #region 围观属性

        /// <summary>
        /// 识别的结果
        /// </summary>
        internal FaceData ResultData
        {
            get { return _resultData; }
        }
        /// <summary>
        /// 人脸识别需要的数据
        /// </summary>
        internal FaceSettingData SettingData { get; set; }

        /// <summary>
        /// 相对主窗体的位置
        /// </summary>
        internal Point NewLocation { get; set; }

        /// <summary>
        /// 用于预览的人脸图
        /// </summary>
        internal Image CaptureAt { get; set; }

        /// <summary>
        /// 是否登记
        /// </summary>
        public bool Isreg
        {
            // Read only in Load. True gives manual registration with the hint label shown; false
            // turns on automatic recognition. In registration mode, CallBack closes the form after
            // any answer.
            get { return _isreg; }
            set { _isreg = value; }
        }

        /// <summary>
        /// 是否等待识别
        /// </summary>
        private bool Waiting = false;

        /// <summary>
        /// Counted up once a second by ThreadWaiting for as long as Waiting stays true.
        /// </summary>
        private int _waitingCount = 0;
        /// <summary>
        /// Cleared by ThreadWaiting when its loop ends.
        /// </summary>
        private bool _treadWait = false;

        /// <summary>
        /// 是否登记
        /// </summary>
        private bool _isreg = false;

        /// <summary>
        /// Aborted in btnCancel_Click when it is not null.
        /// </summary>
        private Thread _threadEx = null;

        /// <summary>
        /// SDK result for the first face of the latest frame, written by the capture callback.
        /// FaceAutoRec reads it on each poll to check the quality thresholds.
        /// </summary>
        private RSCapResult _latestResult;

        /// <summary>
        /// 最小高度
        /// </summary>
        private int _minHeight = 100;

        /// <summary>
        /// 最小宽度
        /// </summary>
        private int _minWidth = 100;

        /// <summary>
        /// 最大高度
        /// </summary>
        private int _maxHeight = 400;

        /// <summary>
        /// 最大宽度
        /// </summary>
        private int _maxWidth = 400;

        /// <summary>
        /// 自动识别线程
        /// </summary>
        private Thread _autoTh = null;

        /// <summary>
        /// 目标区域
        /// </summary>
        private Rectangle _targetRect = new Rectangle(0, 0, 1920, 1080);

        /// <summary>
        /// 调节自动识别的精确度
        /// </summary>
        private float _FaceFront = 0.9f;

        /// <summary>
        /// Auto recognition needs face_blur below this value, together with face_front above
        /// _FaceFront and a face size between the minimum and maximum limits.
        /// </summary>
        private float _FaceBlur = 0.1f;

        /// <summary>
        /// 自动识别开关
        /// true-自动
        /// false-手动
        /// </summary>
        private bool _autoRecog = false;

        /// <summary>
        /// Set by the capture callback when it starts FaceAutoRec, and cleared when that run ends.
        /// While it is set, no new auto run is started.
        /// </summary>
        private bool _autoRecog_ing = false;

        /// <summary>
        /// 人脸区域
        /// </summary>
        private Rectangle faceRect = new Rectangle();

        /// <summary>
        /// Thread running DoubleRec, which mirrors preview frames to the second display.
        /// </summary>
        private Thread _doubleTh = null;

        /// <summary>
        /// True while a DoubleRec run is active. Clearing it lets the next frame start another run.
        /// </summary>
        private bool _isDoubleIng = false;

        #endregion

        /// <summary>
        /// 窗体构造函数
        /// </summary>
        internal FrmMicroFace()
        {
            InitializeComponent();
            // FaceID and PicUrl keep their defaults unless CallBack sees a return code of 0.
            _resultData = new FaceData();
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            //等待线程中断
            try
            {
                // If the camera is still running, toggling btn_open stops it first. That call
                // blocks the UI thread for one second.
                if (m_stopped != true)
                {
                    btn_open_Click(null, null);
                }
                try
                {
                    // Logout runs even when the login in Load failed. A failure is only logged,
                    // and the cleanup goes on.
                    rsFacePortalLogout(ref this.rsHandle);
                    LogWriter.WriteLog("注销登录 ***");
                }
                catch (Exception ex)
                {
                    LogWriter.WriteErrLog("注销登录失败!", ex);
                }
                // Abort raises ThreadAbortException inside each worker. FaceAutoRec and DoubleRec
                // catch it in their own catch blocks, and only DoubleRec resets its busy flag
                // there.
                if (_autoTh != null)
                {
                    _autoTh.Abort();
                }
                if (_threadEx != null)
                {
                    _threadEx.Abort();
                }
                if (m_thread != null)
                {
                    // m_stopped is already true at this point, so the capture loop may be on its
                    // way out anyway.
                    m_thread.Abort();
                }
                if (_doubleTh != null)
                {
                    _doubleTh.Abort();
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog("释放子线程出错！", ex);
            }
            // Runs after the cleanup, even if the cleanup threw, so the form always closes.
            this.Close();
        }

        /// <summary>
        /// 窗体加载事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrmMicroFace_Load(object sender, EventArgs e)
        {
            try
            {
                // Deletes the saved face images of earlier sessions on a pool thread through
                // BeginInvoke, so loading does not wait for the file deletions.
                Action<string> cMth = new Action<string>(this.DelectDir);
                cMth.BeginInvoke(Application.StartupPath + "\\MicroFaceLog", null, null);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog("执行FrmMicroFace.DelectDir方法异常", ex);
            }
            callBack = new Action<string>(CallBack);
            btn_open.Text = "开启摄像头(&O)";
            //默认显示系统预留的图片
            WindowsImageShow();
            // Registration mode keeps recognition manual and shows the hint label. Otherwise the
            // capture callback starts recognition by itself.
            if (_isreg)
            {
                //登记
                _autoRecog = false;
                lbl_sign.Visible = true;
            }
            else
            {
                //自动识别
                _autoRecog = true;
                lbl_sign.Visible = false;
            }
            RSFaceSDK_EX.admin_s admin = new RSFaceSDK_EX.admin_s();
            // SettingData must be assigned before the form is shown; if it is null, this line
            // throws.
            admin.phone = SettingData.Acc;
            admin.password = SettingData.Pwd;
            int ret = rsFacePortalLogin(out this.rsHandle, ref admin);
            LogWriter.WriteLog("用户登录 ***");
            // On a failed login the recognition button is disabled. That also stops automatic
            // recognition, because the capture callback checks btn_recog.Enabled before starting
            // it.
            if (ret != 0)
            {
                SetMsg("初始化用户失败，请检查用户名和密码是否正确！" + ret);
                isLoginOK = false;
                btn_recog.Enabled = false;
            }
            else
            {
                isLoginOK = true;
            }
            // The camera starts whether or not the login worked.
            btn_open_Click(null, null);
        }

        /// <summary>
        /// 开启摄像头按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_open_Click(object sender, EventArgs e)
        {
            try
            {
                // Works as a toggle: with the camera off it starts a new capture thread, and with
                // the camera on it sets the stop flag that every loop polls.
                if (m_stopped == true)
                {
                    m_stopped = false;
                    //====启动子线程
                    m_thread = new Thread(new ThreadStart(FaceUsbDataProcess));
                    // The background flag is set after Start, so this thread will not keep the
                    // process alive once it ends.
                    m_thread.Start();
                    m_thread.IsBackground = true;
                    //===end
                    btn_open.Text = "关闭摄像头(&O)";
                }
                else
                {
                    m_stopped = true;
                    // The capture thread only leaves its wait after seeing m_stopped set. This pause
                    // gives it time to release the camera before the caller goes on.
                    System.Threading.Thread.Sleep(1000);
                    btn_open.Text = "开启摄像头(&O)";
                }
            }
            catch
            {
                LogWriter.WriteLog("m_thread线程启动失败!!!");
            }
        }

        /// <summary>
        /// Body of the capture thread. It starts the SDK capture with this form as its context,
        /// then loops until m_stopped is set, then releases the device and tells the second display
        /// that capture has ended.
        /// </summary>
        private void FaceUsbDataProcess()
        {
            // Stays IntPtr.Zero until the GCHandle exists, so the finally block frees a handle
            // only when one was allocated.
            IntPtr acHandle = IntPtr.Zero;
            try
            {
                CapFrameCall = new CapFrameCallBackFun(LocalCallBackFun);
                faceCapture = new RSFaceCaptureSDK(CapFrameCall);
                // The form is wrapped in a GCHandle and passed as the capture context. The
                // callback turns the pointer back into the form. The handle is freed when this
                // thread ends.
                handle = GCHandle.Alloc(this);
                acHandle = GCHandle.ToIntPtr(handle);
                // A nonzero return means the camera did not start. In that case the thread never
                // enters the wait loop.
                int ret = faceCapture.StartFaceCapture(acHandle);
                if (ret != 0)
                {
                    // The camera did not start, so the flag and the button go back to stopped.
                    m_stopped = true;
                    this.BeginInvoke(new Action(() => btn_open.Text = "开启摄像头(&O)"));
                    MessageBox.Show("摄像头初始化失败！" + ret, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    // Spins until btn_open_Click sets m_stopped to true. Frames keep arriving
                    // through LocalCallBackFun meanwhile.
                    while (!m_stopped)
                    {
                        //停留在当前
                    }
                    // Pauses 100 ms after the loop ends, then releases the capture device with
                    // Unit.
                    Thread.Sleep(100);
                    faceCapture.Unit();
                    // Sends an empty image with code 1 to the second display. DoubleRec sends code
                    // 0 with each frame.
                    if (FaceMarager.MicroImage != null)
                    {
                        FaceMarager.MicroImage(string.Empty, 1);
                    }
                }
                // Forces a garbage collection after the capture ends, to reclaim the frame Mats
                // and bitmaps from the session.
                GC.Collect();
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog("FrmMicroFace.FaceUsbDataProcess()方法异常！", ex);
            }
            finally
            {
                if (acHandle != IntPtr.Zero)
                {
                    GCHandle.FromIntPtr(acHandle).Free();
                }
            }
        }

        /// <summary>
        /// Runs on the capture library's thread for each frame. It returns 0 in every case,
        /// including when an exception is caught, so errors never reach the native caller.
        /// </summary>
        private int LocalCallBackFun(IntPtr context, IntPtr imgArr, int faceCnt, IntPtr capResult)
        {
            try
            {
                // Frames that arrive after stopping, or after the form is disposed, are dropped
                // before they touch any control.
                if (this.Created && !this.IsDisposed && !m_stopped)
                {
                    // context is the GCHandle pointer handed to StartFaceCapture, so target is this
                    // form.
                    handle = GCHandle.FromIntPtr(context);
                    FrmMicroFace target = (FrmMicroFace)handle.Target;
                    this.image = TypeConver.ToLPXImage(imgArr);
                    RSCapResult[] rsArr = TypeConver.ToRSCapResultArray(capResult, faceCnt);
                    Mat inputImageRGB = new Mat();
                    // Only JPEG frames are decoded. For other formats inputImageRGB stays empty,
                    // with a width and height of 0.
                    if (this.image.nFormat == ImageFormat.XPF_PIX_FORMAT_BIN_JPEG)
                    {
                        byte[] buffer = TypeConver.ToByteArray(this.image.pData, this.image.nBufLength);
                        CvInvoke.Imdecode(buffer, LoadImageType.AnyColor, inputImageRGB);
                    }

                    if (faceCnt > 0)
                    {
                        // The bound is min(1, faceCnt), so only the first face is used. With
                        // faceCnt = 3, only index 0 runs.
                        for (int i = 0; i < (1 > faceCnt ? faceCnt : 1); i++)
                        {
                            RSCapResult rs = rsArr[i];
                            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(rs.face_left, rs.face_top, rs.face_width, rs.face_height);
                            // Widens the SDK face box by half, clipped to the frame. ExpandRect
                            // shows a worked example.
                            faceRect = ExpandRect(rect, 0.5, inputImageRGB.Width, inputImageRGB.Height);
                            Mat im = new Mat(inputImageRGB, faceRect);
                            if (!target.m_stopped)
                            {
                                // The crop and its capture_at are stored together, so a request
                                // always sends the timestamp of the face it recognises.
                                capture_at = rs.capture_at;
                                SwapFrame(ref this.MatImage, im);
                            }
                            else
                            {
                                // Once stopped, the crop is cleared and freed, so no request can
                                // use a stale face.
                                capture_at = null;
                                SwapFrame(ref this.MatImage, null);
                                im.Dispose();
                            }
                            CvInvoke.WaitKey(1);
                            // A white 2-pixel box is drawn on the full frame. The full frame is
                            // what gets scaled for the preview.
                            CvInvoke.Rectangle(inputImageRGB, faceRect, new MCvScalar(255, 255, 255), 2, LineType.EightConnected, 0);
                            // Written on every frame that has a face. FaceAutoRec polls it for the
                            // quality check.
                            _latestResult = rs;
                            // An auto run starts only in auto mode, with no run pending, no
                            // request in flight, the camera on and the button enabled. The button
                            // is disabled after a failed login and during a request.
                            if (_autoRecog && !_autoRecog_ing && !Waiting && !m_stopped && this.btn_recog.Enabled)
                            {
                                _autoRecog_ing = true;
                                if (_autoTh == null)
                                {
                                    _autoTh = new Thread(new ThreadStart(FaceAutoRec));
                                    _autoTh.IsBackground = true;
                                    _autoTh.Start();
                                }
                                else
                                {
                                    // Any earlier thread is aborted before a new one replaces it.
                                    // Because _autoRecog_ing was false, the earlier run has
                                    // already left its loop.
                                    _autoTh.Abort();
                                    _autoTh = null;
                                    _autoTh = new Thread(new ThreadStart(FaceAutoRec));
                                    _autoTh.IsBackground = true;
                                    _autoTh.Start();
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no face in the frame, the crop is cleared, so a click on the
                        // recognition button returns without doing anything.
                        capture_at = null;
                        SwapFrame(ref this.MatImage, null);
                    }
                    Mat resized = new Mat();
                    // Scales the frame to the current size of pic_face with bilinear
                    // interpolation.
                    CvInvoke.Resize(inputImageRGB, resized, new System.Drawing.Size(pic_face.Width, pic_face.Height), 0, 0, Inter.Linear);
                    SwapFrame(ref this.framResize, resized);
                    // The full-size frame is freed once the scaled copy has been stored in
                    // framResize.
                    inputImageRGB.Dispose();

                    System.Drawing.Bitmap bit = null;
                    // While a request is in flight, the banner is drawn on a new bitmap, so
                    // framResize itself stays unmarked.
                    if (Waiting)
                        bit = AddTextToImg(framResize.Bitmap, "正在识别，请稍后...");
                    else
                        bit = framResize.Bitmap;

                    //双屏显示
                    if (FaceMarager.MicroImage != null && !_isDoubleIng && !m_stopped)
                    {
                        // Set before the thread starts, so following frames do not start another
                        // mirror run while this one is active.
                        _isDoubleIng = true;

                        if (_doubleTh == null)
                        {
                            _doubleTh = new Thread(new ThreadStart(DoubleRec));
                            _doubleTh.IsBackground = true;
                            _doubleTh.Start();
                        }
                        else
                        {
                            _doubleTh.Abort();
                            _doubleTh = null;

                            _doubleTh = new Thread(new ThreadStart(DoubleRec));
                            _doubleTh.IsBackground = true;
                            _doubleTh.Start();
                        }
                    }

                    // A stop that arrives mid-frame switches the preview back to the default
                    // picture instead of this frame.
                    if (target.m_stopped)
                    {
                        this.WindowsImageShow();
                    }
                    else
                    {
                        this.SetImage(bit);
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Puts the newest frame Mat into field and frees the one it replaces.
        /// </summary>
        private void SwapFrame(ref Mat field, Mat value)
        {
            // Disposing the old Mat and storing the new one happen under the same lock the readers
            // use. A reader therefore never takes a Mat that is being freed.
            lock (frameLock)
            {
                if (field != null)
                {
                    field.Dispose();
                }
                field = value;
            }
        }

        //通过系统自带的图片显示
        private void WindowsImageShow()
        {
            // Shows the default background picture from the resources.
            pic_face.Image = Resources.evmetor_bkg;
        }
        /// <summary>
        /// 委托设置图像
        /// </summary>
        /// <param name="ima"></param>
        private void SetImage(Image ima)
        {
            try
            {
                if (this.Created && !this.IsDisposed)
                {
                    // Invoke is synchronous, so the capture thread waits until the UI thread has
                    // shown the frame.
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action<Image>(SetImage), ima);
                        return;
                    }
                    else
                    {
                        // The picture shown before is a per-frame copy, freed once replaced.
                        Image old = pic_face.Image;
                        pic_face.Image = ima;
                        // The old != ima check keeps the image from being disposed when the same
                        // image is set again.
                        if (old != null && old != ima)
                        {
                            old.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog("FrmMicroFace.SetImage方法异常", ex);
            }
        }

        /// <summary>
        /// Only writes msg to the log, after moving to the UI thread.
        /// </summary>
        private void SetMsg(string msg)
        {
            if (this.Created && !this.IsDisposed)
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action<string>(SetMsg), msg);
                    return;
                }
                LogWriter.WriteLog(msg);
            }
        }

        /// <summary>
        /// Moves to the UI thread and runs btn_recog_Click there. The string argument is not used.
        /// </summary>
        private void FaceRecog(string str)
        {
            try
            {
                if (this.Created && !this.IsDisposed)
                {
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action<string>(FaceRecog), string.Empty);
                        return;
                    }
                    else
                    {
                        this.btn_recog_Click(null, null);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>  
        /// 扩大Rect矩形区域  
        /// </summary>  
        /// <param name="rect">原始矩形区域</param>  
        /// <param name="multiple">扩大百分比</param>  
        /// <param name="imageWidth">图片宽度</param>  
        /// <param name="imageHeight">图片高度</param>  
        /// <returns>返回扩大后的矩形区域</returns>  
        private System.Drawing.Rectangle ExpandRect(System.Drawing.Rectangle rect, double multiple, int imageWidth, int imageHeight)
        {
            // The box grows unevenly: 0.7·m of the width goes to the left and 0.8·m to the right,
            // while the top rises by m and the bottom falls by 0.5·m. Example: rect
            // (100,100,200,200), m = 0.5, in a 640×480 image gives X = 100 - 70 = 30, Y = 100 -
            // 100 = 0, and W = H = 200·1.75 = 350, so the result is (30,0,350,350). An edge that
            // overflows is cut to imageWidth - X - 1, one pixel short of the edge.
            try
            {
                System.Drawing.Rectangle returnRect = new System.Drawing.Rectangle();
                returnRect.X = rect.X - (int)(rect.Width * 0.7 * multiple);
                returnRect.Y = rect.Y - (int)(rect.Height * multiple);
                returnRect.Width = (int)(rect.Width * (1.0 + 1.5 * multiple));
                returnRect.Height = (int)(rect.Height * (1.0 + 1.5 * multiple));
                // A box whose origin lies at or past the right or bottom edge gives a zero-size
                // rectangle.
                if (imageWidth <= returnRect.X || imageHeight <= returnRect.Y)
                {
                    return new System.Drawing.Rectangle(0, 0, 0, 0);
                }
                if (returnRect.X < 0) returnRect.X = 0;
                if (returnRect.Y < 0) returnRect.Y = 0;
                if ((returnRect.X + returnRect.Width) > imageWidth) returnRect.Width = imageWidth - returnRect.X - 1;
                if ((returnRect.Y + returnRect.Height) > imageHeight) returnRect.Height = imageHeight - returnRect.Y - 1;
                return returnRect;
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog("FrmMicroFace.ExpandRect方法异常", ex);
                // Any exception gives an empty rectangle after it is logged.
                return new System.Drawing.Rectangle();
            }
        }

        /// <summary>
        /// 点击了开始识别按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_recog_Click(object sender, EventArgs e)
        {
            Action<string> cMth = null;
            try
            {

                // Returns when there is no face crop, when the camera is off, or when a request is
                // already in flight.
                if (null == this.MatImage) return;
                if (m_stopped || Waiting)
                    return;//摄像头没开启或者等待识别时
                // Waiting and the disabled button block both manual and automatic requests until
                // CallBack resets them.
                Waiting = true;
                btn_recog.Enabled = false;
                if (cMth == null)
                {
                    cMth = new Action<string>(
                    (string param) =>
                    {
                        try
                        {
                            if (this.Created && !this.IsDisposed)
                            {
                                // Each request gets its own hashed id. CallBack later uses it as
                                // the fallback FaceID and as PicUrl.
                                strGUID = System.Guid.NewGuid().ToString();
                                strGUID = HttpClient.GetMD5(strGUID);
                                // Images go into MicroFaceLog\yyyy-MM-dd under the base directory.
                                // The file name is a timestamp down to the millisecond. Load
                                // empties this folder again on the next start.
                                string path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "MicroFaceLog");
                                string pathDate = Path.Combine(path, DateTime.Now.ToString("yyyy-MM-dd"));
                                string pathFile = Path.Combine(pathDate, DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".jpg");
                                if (!Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }
                                if (!Directory.Exists(pathDate))
                                {
                                    Directory.CreateDirectory(pathDate);
                                }
                                Bitmap bit;
                                // The bitmap is taken under frameLock, so the capture callback
                                // cannot free MatImage at the same moment.
                                lock (frameLock)
                                {
                                    bit = MatImage.Bitmap;
                                }
                                // The crop is written as JPEG and read back as a 3-channel color
                                // Mat, which is what PortalRecognition receives.
                                bit.Save(pathFile);
                                Mat newMat = CvInvoke.Imread(pathFile, LoadImageType.Color);
                                // Both dictionaries are cleared first, so they only ever hold the
                                // current request's image and capture_at.
                                MicroDictionary.MicroDicMat.Clear();
                                MicroDictionary.MicroDicMat.Add(strGUID, newMat);
                                MicroDictionary.MicroDicCap.Clear();
                                MicroDictionary.MicroDicCap.Add("capture_at", capture_at);
                                string person_uuid = string.Empty;
                                int result = 0;
                                RSFaceSDK_EX.FacePortalSDK face = new RSFaceSDK_EX.FacePortalSDK();
                                LogWriter.WriteLog("人脸识别请求开始\r\n----------------------------------");
                                // person_uuid and result are filled by the call. result is only
                                // added to the error messages.
                                int ret = face.PortalRecognition(this.rsHandle, newMat, SettingData, capture_at, ref person_uuid, ref result);
                                RetValue = ret;
                                LogWriter.WriteLog("人脸识别请求结束，return_value: " + ret + ",person_uuid: " + person_uuid + "\r\n----------------------------------");
                                // -100 sends an empty id and returns at once. The codes -1 to -4
                                // log a message and then fall through, so callBack still gets
                                // person_uuid, which may be empty.
                                switch (ret)
                                {
                                    case -100:
                                        //暂无图库
                                        callBack.Invoke(string.Empty);
                                        return;
                                    case 0:
                                        break;
                                    case -1:
                                        SetMsg("初始化用户失败，请检查用户名和密码是否正确！" + result);
                                        break;
                                    case -2:
                                        SetMsg("rsFacePortalRegisterDevice方法出错! " + result);
                                        break;
                                    case -3:
                                        SetMsg("rsFacePortalRecognition方法出错! " + result);
                                        break;
                                    case -4:
                                        SetMsg("rsFacePortalLogout方法出错! " + result);
                                        break;
                                    default:
                                        break;
                                }
                                callBack.Invoke(person_uuid);
                            }
                        }
                        catch (Exception ex)
                        {
                            // On any exception an empty id is passed on, so CallBack still clears
                            // Waiting and turns the button back on.
                            LogWriter.WriteErrLog("人脸识别方法出错!", ex);
                            callBack.Invoke(string.Empty);
                        }
                    }
                    );
                }
                // BeginInvoke runs the request on a thread-pool thread, so the UI thread is not
                // blocked during recognition.
                cMth.BeginInvoke(string.Empty, null, null);
            }
            catch
            { }
        }

        /// <summary>
        /// Runs on the UI thread. It fills ResultData, may close the form, and unlocks the next
        /// request.
        /// </summary>
        private void CallBack(string person_uuid)
        {
            try
            {
                if (this.Created && !this.IsDisposed)
                {
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action<string>(CallBack), person_uuid);
                        return;
                    }
                    else
                    {
                        if (RetValue == 0)
                        {
                            // The test is the same as "person_uuid is not empty". Example: with
                            // person_uuid = "", FaceID becomes strGUID.
                            this._resultData.FaceID = !string.IsNullOrEmpty(person_uuid) || !string.IsNullOrWhiteSpace(person_uuid) ? person_uuid : strGUID;
                            this._resultData.PicUrl = strGUID;//登记图片GUID名命名
                        }

                        // The form closes when a person matched, or in registration mode with any
                        // outcome. Otherwise it stays open for another try.
                        if (!string.IsNullOrEmpty(person_uuid) || _isreg)
                        {
                            this.btnCancel_Click(null, null);
                        }
                        Waiting = false;
                        this.btn_recog.Enabled = true;
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Polls every 100 ms while the camera runs. When the latest face passes the frontal, blur
        /// and size limits and lies within _targetRect, it runs one recognition, sleeps 5 seconds
        /// and leaves. Example: a 150×180 face with face_front 0.95 and face_blur 0.05 passes; a
        /// face 90 pixels wide does not.
        /// </summary>
        private void FaceAutoRec()
        {
            try
            {
                while (true)
                {
                    if (this.Created && !this.IsDisposed && !m_stopped)
                    {
                        Thread.Sleep(100);//休眠100毫秒
                        RSCapResult latest = _latestResult;

                        if (latest.face_front > _FaceFront && latest.face_blur < _FaceBlur && latest.face_height > _minHeight && latest.face_width > _minWidth && latest.face_height < _maxHeight && latest.face_width < _maxWidth && _targetRect.Contains(faceRect))
                        {
                            // FaceRecog blocks until the UI thread has started the request. The
                            // 5-second sleep then comes before _autoRecog_ing is cleared and a new
                            // run can start.
                            this.FaceRecog("");
                            System.Threading.Thread.Sleep(5000);//此处代表识别后的间隔时间                             
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // Cleared when the run ends normally, so the next frame with a face can start
                // another run.
                _autoRecog_ing = false;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Every 80 ms while the camera runs, encodes framResize as PNG and sends it to the second
        /// display as base64 with code 0.
        /// </summary>
        private void DoubleRec()
        {
            try
            {
                while (true)
                {
                    if (!m_stopped)
                    {
                        System.Threading.Thread.Sleep(80);
                        byte[] bytes = null;
                        if (image.Equals(null)) { }
                        else
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                Bitmap bmp;
                                lock (frameLock)
                                {
                                    bmp = framResize.Bitmap;
                                }
                                // The PNG bytes go into a memory stream, which is rewound and read
                                // back whole into a byte array.
                                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                bmp.Dispose();
                                bytes = new byte[ms.Length];
                                ms.Position = 0;//设置MemoryStream的指针到开始处
                                ms.Read(bytes, 0, bytes.Length); //从第0个开始读起，直到末尾
                            }
                        }
                        string base64 = Convert.ToBase64String(bytes);//把图片转化为base64信息.
                        FaceMarager.MicroImage(base64, 0);
                    }
                    else
                    {
                        break;
                    }
                }
                _isDoubleIng = false;
            }
            catch (Exception ex)
            {
                // Cleared here too, so the next frame starts a new mirror thread.
                _isDoubleIng = false;
                LogWriter.WriteErrLog("FrmMicroFace.DoubleRec方法异常", ex);
            }
        }

        /// <summary>
        /// Draws a fixed filled box at (331,255), 206 by 40, in the title-bar color on a copy of
        /// the image, with white text centred in it. Empty text, or any failure, returns the input
        /// image unchanged.
        /// </summary>
        private Bitmap AddTextToImg(Bitmap image, string text)
        {
            try
            {
                if (text == string.Empty)
                {
                    return image;
                }
                Bitmap result = new Bitmap(image, image.Width, image.Height);
                Graphics g = Graphics.FromImage(result);
                float fontsize = 9;
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;//水平对齐
                format.LineAlignment = StringAlignment.Center;//文本垂直对齐方式：垂直方向居中
                float x = 331;
                float y = 255;
                float w = 206;
                float h = 40;
                RectangleF rect = new RectangleF(x, y, w, h);
                Font font = new Font("宋体", fontsize, FontStyle.Regular);
                Brush writeBrush = new SolidBrush(System.Drawing.Color.White);
                Brush fillBrush = new SolidBrush(System.Drawing.Color.FromArgb(92, 192, 254));
                g.FillRectangle(fillBrush, x, y, w, h);//填充指定区域
                //************根据指定的区域，填充文字内容到指定的位置*****************
                g.DrawString(text, font, writeBrush, rect, format);
                g.Dispose();
                font.Dispose();
                writeBrush.Dispose();
                fillBrush.Dispose();
                format.Dispose();
                return result;
            }
            catch
            {
                return image;
            }
        }

        /// <summary>
        /// 删除指定目录下的文件
        /// </summary>
        /// <param name="srcPath"></param>
        private void DelectDir(string srcPath)
        {
            // Deletes everything inside srcPath but keeps the folder itself. If the folder does
            // not exist, nothing happens. The first error is logged and stops the remaining
            // deletions.
            try
            {
                //先判断文件夹是否存在，不存在，直接返回,
                if (!Directory.Exists(srcPath)) { return; }
                DirectoryInfo dir = new DirectoryInfo(srcPath);
                FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //返回目录中所有文件和子目录
                foreach (FileSystemInfo i in fileinfo)
                {
                    if (i is DirectoryInfo)            //判断是否文件夹
                    {
                        DirectoryInfo subdir = new DirectoryInfo(i.FullName);
                        subdir.Delete(true);          //删除子目录和文件
                    }
                    else
                    {
                        File.Delete(i.FullName);      //删除指定文件
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog("FrmMicroFace.DelectDir方法出错：", ex);
            }

        }

        /// <summary>
        /// 等待识别的线程
        /// </summary>
        private void ThreadWaiting()
        {
            // Counts seconds in _waitingCount while Waiting is true, then clears _treadWait when
            // the wait ends.
            try
            {
                _waitingCount = 0;
                while (Waiting)
                {
                    _waitingCount++;
                    System.Threading.Thread.Sleep(1000);
                }
                _treadWait = false;
            }
            catch
            {

            }
        }
    }
}
