// Stand-in for the ReadSense USB face camera (RSFaceCaptureSDK): sends the frames of a picture file through the
// callback, about 15 a second, with the face box found in the picture by its skin-coloured area.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace RSFaceSDK
{
    public class RSFaceCaptureSDK
    {
        private readonly CapFrameCallBackFun _callBack;
        private Thread _thread;
        private volatile bool _running;
        private DateTime _stamp;
        private byte[] _jpeg;
        private RSCapResult[] _faces;

        public RSFaceCaptureSDK(CapFrameCallBackFun callBack)
        {
            _callBack = callBack;
        }

        /// <summary>
        /// 摄像头画面来源：环境变量RSFACE_CAMERA_PICTURE指定的图片，未指定时为程序目录下的camera.jpg
        /// </summary>
        private static string PicturePath()
        {
            string path = Environment.GetEnvironmentVariable("RSFACE_CAMERA_PICTURE");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "camera.jpg");
            }
            return path;
        }

        /// <summary>
        /// 开始抓拍，obj在每帧回调时原样传回
        /// </summary>
        /// <returns>0成功，-1找不到摄像头（图片），-2已在抓拍</returns>
        public int StartFaceCapture(IntPtr obj)
        {
            if (_running)
            {
                return -2;
            }
            string path = PicturePath();
            if (!File.Exists(path))
            {
                return -1;
            }
            _running = true;
            _thread = new Thread(() => Capture(obj, path));
            _thread.IsBackground = true;
            _thread.Start();
            return 0;
        }

        /// <summary>
        /// 停止抓拍，释放摄像头
        /// </summary>
        public int Unit()
        {
            _running = false;
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join(2000);
            }
            _thread = null;
            return 0;
        }

        private void Capture(IntPtr obj, string path)
        {
            while (_running)
            {
                try
                {
                    DateTime stamp = File.GetLastWriteTimeUtc(path);
                    if (_jpeg == null || stamp != _stamp)
                    {
                        LoadFrame(path);
                        _stamp = stamp;
                    }
                    SendFrame(obj);
                }
                catch (IOException)
                {
                    //图片正在被替换时跳过这一帧
                }
                Thread.Sleep(66);
            }
        }

        private void SendFrame(IntPtr obj)
        {
            IntPtr data = Marshal.AllocHGlobal(_jpeg.Length);
            IntPtr img = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LPXImage)));
            int size = Marshal.SizeOf(typeof(RSCapResult));
            IntPtr res = _faces.Length > 0 ? Marshal.AllocHGlobal(size * _faces.Length) : IntPtr.Zero;
            try
            {
                Marshal.Copy(_jpeg, 0, data, _jpeg.Length);
                LPXImage image = new LPXImage();
                image.nFormat = ImageFormat.XPF_PIX_FORMAT_BIN_JPEG;
                image.pData = data;
                image.nBufLength = _jpeg.Length;
                Marshal.StructureToPtr(image, img, false);
                string captureAt = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
                for (int i = 0; i < _faces.Length; i++)
                {
                    RSCapResult face = _faces[i];
                    face.capture_at = captureAt;
                    Marshal.StructureToPtr(face, new IntPtr(res.ToInt64() + i * size), false);
                }
                _callBack(obj, img, _faces.Length, res);
            }
            finally
            {
                if (res != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(res, typeof(RSCapResult));
                    Marshal.FreeHGlobal(res);
                }
                Marshal.FreeHGlobal(img);
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>
        /// 读图片，得到JPEG帧数据和人脸框
        /// </summary>
        private void LoadFrame(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            using (MemoryStream ms = new MemoryStream(file))
            using (Bitmap src = new Bitmap(ms))
            using (Bitmap bmp = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format24bppRgb))
            {
                if (file.Length > 2 && file[0] == 0xFF && file[1] == 0xD8)
                {
                    _jpeg = file;
                }
                else
                {
                    using (MemoryStream jpg = new MemoryStream())
                    {
                        bmp.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
                        _jpeg = jpg.ToArray();
                    }
                }
                _faces = FindFaces(bmp);
            }
        }

        /// <summary>
        /// 按肤色（YCbCr）找最大的连通区域作为人脸
        /// </summary>
        private static RSCapResult[] FindFaces(Bitmap bmp)
        {
            int w = bmp.Width;
            int h = bmp.Height;
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte[] px = new byte[bd.Stride * h];
            Marshal.Copy(bd.Scan0, px, 0, px.Length);
            int stride = bd.Stride;
            bmp.UnlockBits(bd);

            int step = Math.Max(1, Math.Max(w, h) / 200);
            int gw = w / step;
            int gh = h / step;
            bool[] skin = new bool[gw * gh];
            for (int y = 0; y < gh; y++)
            {
                for (int x = 0; x < gw; x++)
                {
                    int o = y * step * stride + x * step * 3;
                    skin[y * gw + x] = IsSkin(px[o + 2], px[o + 1], px[o]);
                }
            }

            //最大连通区域
            int[] label = new int[gw * gh];
            int best = 0, bestCount = 0, next = 0;
            int bx0 = 0, by0 = 0, bx1 = 0, by1 = 0;
            Queue<int> queue = new Queue<int>();
            for (int i = 0; i < skin.Length; i++)
            {
                if (!skin[i] || label[i] != 0)
                {
                    continue;
                }
                next++;
                int count = 0, x0 = gw, y0 = gh, x1 = 0, y1 = 0;
                label[i] = next;
                queue.Enqueue(i);
                while (queue.Count > 0)
                {
                    int p = queue.Dequeue();
                    int px0 = p % gw, py0 = p / gw;
                    count++;
                    x0 = Math.Min(x0, px0); y0 = Math.Min(y0, py0);
                    x1 = Math.Max(x1, px0); y1 = Math.Max(y1, py0);
                    int[] around = { px0 > 0 ? p - 1 : -1, px0 < gw - 1 ? p + 1 : -1, py0 > 0 ? p - gw : -1, py0 < gh - 1 ? p + gw : -1 };
                    foreach (int q in around)
                    {
                        if (q >= 0 && skin[q] && label[q] == 0)
                        {
                            label[q] = next;
                            queue.Enqueue(q);
                        }
                    }
                }
                if (count > bestCount)
                {
                    best = next; bestCount = count;
                    bx0 = x0; by0 = y0; bx1 = x1; by1 = y1;
                }
            }
            if (bestCount == 0 || bestCount < skin.Length / 200)
            {
                return new RSCapResult[0];
            }

            RSCapResult face = new RSCapResult();
            face.face_left = bx0 * step;
            face.face_top = by0 * step;
            face.face_width = (bx1 - bx0 + 1) * step;
            face.face_height = (by1 - by0 + 1) * step;
            //去掉脖子：人脸高度不超过宽度的1.3倍
            if (face.face_height > face.face_width * 13 / 10)
            {
                face.face_height = face.face_width * 13 / 10;
            }

            //正脸程度：框内左右两半肤色面积的对称度
            int left = 0, right = 0, mid = (bx0 + bx1) / 2;
            int yEnd = by0 + face.face_height / step;
            for (int y = by0; y < yEnd && y < gh; y++)
            {
                for (int x = bx0; x <= bx1; x++)
                {
                    if (label[y * gw + x] == best)
                    {
                        if (x <= mid) left++; else right++;
                    }
                }
            }
            face.face_front = left + right == 0 ? 0f : 1f - (float)Math.Abs(left - right) / (left + right);

            //模糊程度：框内灰度拉普拉斯方差，方差100以上为清晰
            double sum = 0, sum2 = 0;
            int n = 0;
            int fx1 = Math.Min(w - 1, face.face_left + face.face_width - 1);
            int fy1 = Math.Min(h - 1, face.face_top + face.face_height - 1);
            for (int y = face.face_top + 1; y < fy1; y++)
            {
                for (int x = face.face_left + 1; x < fx1; x++)
                {
                    double lap = Gray(px, stride, x - 1, y) + Gray(px, stride, x + 1, y) + Gray(px, stride, x, y - 1) + Gray(px, stride, x, y + 1) - 4 * Gray(px, stride, x, y);
                    sum += lap;
                    sum2 += lap * lap;
                    n++;
                }
            }
            double variance = n == 0 ? 0 : sum2 / n - (sum / n) * (sum / n);
            face.face_blur = (float)Math.Max(0, Math.Min(1, 1 - variance / 100));
            return new RSCapResult[] { face };
        }

        private static bool IsSkin(int r, int g, int b)
        {
            double y = 0.299 * r + 0.587 * g + 0.114 * b;
            double cb = 128 - 0.168736 * r - 0.331264 * g + 0.5 * b;
            double cr = 128 + 0.5 * r - 0.418688 * g - 0.081312 * b;
            return y > 40 && cb >= 77 && cb <= 127 && cr >= 133 && cr <= 173;
        }

        private static double Gray(byte[] px, int stride, int x, int y)
        {
            int o = y * stride + x * 3;
            return 0.299 * px[o + 2] + 0.587 * px[o + 1] + 0.114 * px[o];
        }
    }
}
