// Stand-in for Emgu CV's CvInvoke (OpenCV functions): decode, read, draw a rectangle and resize, done with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        /// <summary>
        /// 从内存中的图像文件数据解码
        /// </summary>
        public static void Imdecode(byte[] buf, LoadImageType loadType, Mat dst)
        {
            using (MemoryStream ms = new MemoryStream(buf))
            using (Image img = Image.FromStream(ms))
            {
                dst.SetImage(img);
            }
        }

        /// <summary>
        /// 读取图像文件；读不到时返回空图像
        /// </summary>
        public static Mat Imread(string fileName, LoadImageType loadType)
        {
            Mat mat = new Mat();
            if (!File.Exists(fileName))
            {
                return mat;
            }
            Imdecode(File.ReadAllBytes(fileName), loadType, mat);
            return mat;
        }

        /// <summary>
        /// 等待按键；没有显示窗口时只等待delay毫秒，返回-1
        /// </summary>
        public static int WaitKey(int delay)
        {
            if (delay > 0)
            {
                Thread.Sleep(delay);
            }
            return -1;
        }

        /// <summary>
        /// 画矩形框
        /// </summary>
        public static void Rectangle(Mat img, Rectangle rect, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected, int shift = 0)
        {
            if (img.IsEmpty)
            {
                throw new ArgumentException("图像为空");
            }
            float scale = 1f / (1 << shift);
            Color c = Color.FromArgb(Clamp(color.V2), Clamp(color.V1), Clamp(color.V0));
            img.Draw(g =>
            {
                RectangleF r = new RectangleF(rect.X * scale, rect.Y * scale, rect.Width * scale, rect.Height * scale);
                if (thickness < 0)
                {
                    using (Brush b = new SolidBrush(c))
                    {
                        g.FillRectangle(b, r);
                    }
                }
                else
                {
                    using (Pen p = new Pen(c, thickness))
                    {
                        g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                    }
                }
            });
        }

        /// <summary>
        /// 缩放图像；dsize为空时按fx、fy比例缩放
        /// </summary>
        public static void Resize(Mat src, Mat dst, Size dsize, double fx = 0, double fy = 0, Inter interpolation = Inter.Linear)
        {
            if (src.IsEmpty)
            {
                throw new ArgumentException("源图像为空");
            }
            Size size = dsize;
            if (size.Width <= 0 || size.Height <= 0)
            {
                size = new Size((int)Math.Round(src.Width * fx), (int)Math.Round(src.Height * fy));
            }
            using (Bitmap source = src.Bitmap)
            using (Bitmap bmp = new Bitmap(size.Width, size.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.Bilinear;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(source, new Rectangle(0, 0, size.Width, size.Height));
                }
                dst.SetImage(bmp);
            }
        }

        private static int Clamp(double v)
        {
            return v < 0 ? 0 : (v > 255 ? 255 : (int)v);
        }
    }
}
