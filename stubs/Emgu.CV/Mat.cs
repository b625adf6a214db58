// Stand-in for Emgu CV's Mat (an OpenCV image matrix): a 24-bit colour picture held in a System.Drawing bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Emgu.CV
{
    /// <summary>
    /// 图像矩阵（3通道彩色）
    /// </summary>
    public class Mat : IDisposable
    {
        private Bitmap _image;

        public Mat()
        {
        }

        /// <summary>
        /// 取源图像的一块区域（复制）
        /// </summary>
        public Mat(Mat mat, Rectangle roi)
        {
            if (mat == null || mat.IsEmpty)
            {
                throw new ArgumentException("源图像为空");
            }
            if (roi.Width <= 0 || roi.Height <= 0)
            {
                return;
            }
            lock (mat)
            {
                if (!new Rectangle(0, 0, mat._image.Width, mat._image.Height).Contains(roi))
                {
                    throw new ArgumentOutOfRangeException("roi", "区域超出图像范围");
                }
                // Unlike Emgu CV, where a region Mat shares its pixels with the source, this stub
                // copies them, so drawing on it leaves the source unchanged.
                _image = mat._image.Clone(roi, PixelFormat.Format24bppRgb);
            }
        }

        public int Width
        {
            get { return _image == null ? 0 : _image.Width; }
        }

        public int Height
        {
            get { return _image == null ? 0 : _image.Height; }
        }

        public bool IsEmpty
        {
            get { return _image == null; }
        }

        /// <summary>
        /// 图像的位图副本
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                if (_image == null)
                {
                    return null;
                }
                lock (this)
                {
                    return new Bitmap(_image);
                }
            }
        }

        /// <summary>
        /// 设置图像内容（转成24位彩色）
        /// </summary>
        internal void SetImage(Image image)
        {
            Bitmap bmp = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            }
            lock (this)
            {
                if (_image != null)
                {
                    _image.Dispose();
                }
                _image = bmp;
            }
        }

        /// <summary>
        /// 在图像上绘制
        /// </summary>
        internal void Draw(Action<Graphics> draw)
        {
            lock (this)
            {
                using (Graphics g = Graphics.FromImage(_image))
                {
                    draw(g);
                }
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (_image != null)
                {
                    _image.Dispose();
                    _image = null;
                }
            }
        }
    }
}
