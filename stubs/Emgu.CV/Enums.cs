// Stand-in for Emgu CV's enumerations and MCvScalar (OpenCV constants and colour value).
namespace Emgu.CV.CvEnum
{
    /// <summary>
    /// 读图方式
    /// </summary>
    public enum LoadImageType
    {
        Color = 1,
        AnyColor = 4
    }

    /// <summary>
    /// 线型
    /// </summary>
    public enum LineType
    {
        EightConnected = 8
    }

    /// <summary>
    /// 插值方式
    /// </summary>
    public enum Inter
    {
        Linear = 1
    }
}

namespace Emgu.CV.Structure
{
    /// <summary>
    /// 颜色值（B,G,R,A顺序）
    /// </summary>
    public struct MCvScalar
    {
        public double V0;
        public double V1;
        public double V2;
        public double V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }
    }
}
