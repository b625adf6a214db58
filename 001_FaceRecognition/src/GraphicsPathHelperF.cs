/*
 * Builds a closed GraphicsPath around a rectangle whose chosen corners are quarter-circle arcs and
 * whose other corners are sharp. The right and bottom edges are pulled in by a correction amount.
 * Corners are added clockwise from the top left, and closing the figure lets GDI+ draw the
 * straight edges between them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FaceRecognition
{
    /// <summary>
    /// 圆角路径
    /// </summary>
    public static class GraphicsPathHelperF
    {
        /// <summary>
        /// 建立矩形的圆角路径
        /// </summary>
        /// <param name="rect">矩形</param>
        /// <param name="radius">圆角半径</param>
        /// <param name="style">哪些角是圆角</param>
        /// <param name="correction">右边和下边向内收的量</param>
        public static GraphicsPath CreatePathF(RectangleF rect, float radius, RoundStyleF style, float correction)
        {
            GraphicsPath path = new GraphicsPath();
            // Only the right and bottom edges move inward: for rect (0,0,100,50) with correction
            // 1, right is 99 and bottom is 49.
            float right = rect.Right - correction;
            float bottom = rect.Bottom - correction;
            // Each arc sits in a d by d box, so radius 10 with the right edge at 99 puts the
            // top-right arc in (79,0,20,20).
            float d = radius * 2;
            // A zero or negative radius also falls back to a plain rectangle of the corrected
            // size.
            if (style == RoundStyleF.None || radius <= 0)
            {
                path.AddRectangle(new RectangleF(rect.X, rect.Y, right - rect.X, bottom - rect.Y));
                return path;
            }
            //左上
            if ((style & RoundStyleF.TopLeft) != 0)
                path.AddArc(rect.X, rect.Y, d, d, 180, 90);
            else
                path.AddLine(rect.X, rect.Y, rect.X, rect.Y);
            //右上
            if ((style & RoundStyleF.TopRight) != 0)
                path.AddArc(right - d, rect.Y, d, d, 270, 90);
            else
                path.AddLine(right, rect.Y, right, rect.Y);
            //右下
            if ((style & RoundStyleF.BottomRight) != 0)
                path.AddArc(right - d, bottom - d, d, d, 0, 90);
            else
                path.AddLine(right, bottom, right, bottom);
            //左下
            if ((style & RoundStyleF.BottomLeft) != 0)
                path.AddArc(rect.X, bottom - d, d, d, 90, 90);
            else
                path.AddLine(rect.X, bottom, rect.X, bottom);
            path.CloseFigure();
            return path;
        }
    }
}
