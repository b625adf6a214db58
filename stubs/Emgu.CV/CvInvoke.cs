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
            Color c = Color.FromArgb(Clamp(color.V2), Clamp(color.V1), Clamp(color.V0));
            img.Draw(g =>
            {
                using (Pen p = new Pen(c, thickness))
                {
                    g.DrawRectangle(p, rect);
                }
            });
        }

        /// <summary>
        /// 缩放图像到dsize
        /// </summary>
        public static void Resize(Mat src, Mat dst, Size dsize, double fx = 0, double fy = 0, Inter interpolation = Inter.Linear)
        {
            if (src.IsEmpty)
            {
                throw new ArgumentException("源图像为空");
            }
            using (Bitmap source = src.Bitmap)
            using (Bitmap bmp = new Bitmap(dsize.Width, dsize.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.Bilinear;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(source, new Rectangle(0, 0, dsize.Width, dsize.Height));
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
