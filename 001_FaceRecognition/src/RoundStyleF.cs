/*
 * Corner-rounding choices as bit values: each corner has its own bit, and the sides and All are
 * ORs of those bits, so styles combine bitwise.
 */
namespace FaceRecognition
{
    /// <summary>
    /// 圆角样式
    /// </summary>
    public enum RoundStyleF
    {
        /// <summary>
        /// 无圆角
        /// </summary>
        None = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomLeft = 4,
        BottomRight = 8,
        Top = TopLeft | TopRight,
        Bottom = BottomLeft | BottomRight,
        Left = TopLeft | BottomLeft,
        Right = TopRight | BottomRight,
        /// <summary>
        /// 四角都圆
        /// </summary>
        All = Top | Bottom
    }
}
