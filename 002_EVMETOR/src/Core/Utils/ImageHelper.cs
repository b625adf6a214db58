/*
 * Makes a resized copy of an image that fits inside a width-by-height box and is never enlarged,
 * then optionally stamps text and a second image in the bottom-right corner. The source image is
 * only read and is not disposed. The returned Bitmap belongs to the caller, who must dispose it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace EVMETOR.Core.Utils
{
    public static class ImageHelper
    {
        /// <summary>
        /// 按比例缩放到不超过 width x height 的新图（不放大）；
        /// watermarkText 不为空时在右下角写文字，watermarkImage 是存在的图片文件时在右下角叠加该图
        /// </summary>
        public static Image ZoomAuto(Image image, int width, int height, string watermarkText, string watermarkImage)
        {
            // The smaller of the two scale factors keeps the aspect ratio within both limits:
            // 800x600 into 400x400 gives min(0.5, 0.667) = 0.5, so the result is 400x300.
            double ratio = Math.Min((double)width / image.Width, (double)height / image.Height);
            // Clamping to 1 means a source already smaller than the box keeps its own size.
            if (ratio > 1)
            {
                ratio = 1;
            }
            // Each side is kept at one pixel or more, so a zero limit yields a 1x1 bitmap and not
            // an invalid Bitmap size.
            int newWidth = Math.Max(1, (int)Math.Round(image.Width * ratio));
            int newHeight = Math.Max(1, (int)Math.Round(image.Height * ratio));

            var bitmap = new Bitmap(newWidth, newHeight);
            using (var g = Graphics.FromImage(bitmap))
            {
                // Filling with white first makes transparent areas of the source come out white.
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(image, new Rectangle(0, 0, newWidth, newHeight), new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);

                if (!string.IsNullOrEmpty(watermarkText))
                {
                    // The font height is one twentieth of the output height, with a floor of 8
                    // pixels; a 300-pixel-high result gets 15 px text.
                    using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, newHeight / 20), GraphicsUnit.Pixel))
                    using (var brush = new SolidBrush(Color.FromArgb(160, Color.White)))
                    {
                        var size = g.MeasureString(watermarkText, font);
                        // The text is measured first so that it ends 4 pixels in from the right
                        // and bottom edges, drawn in white at alpha 160 of 255.
                        g.DrawString(watermarkText, font, brush, newWidth - size.Width - 4, newHeight - size.Height - 4);
                    }
                }
                if (!string.IsNullOrEmpty(watermarkImage) && File.Exists(watermarkImage))
                {
                    using (var mark = Image.FromFile(watermarkImage))
                    {
                        // The mark keeps its own pixel size and is not scaled to the result,
                        // placed 4 pixels from the right and bottom edges.
                        g.DrawImage(mark, newWidth - mark.Width - 4, newHeight - mark.Height - 4, mark.Width, mark.Height);
                    }
                }
            }
            return bitmap;
        }
    }
}
