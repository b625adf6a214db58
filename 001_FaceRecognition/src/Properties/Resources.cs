/*
 * Loads an embedded PNG as a Bitmap on demand.
 */
using System.Drawing;

namespace FaceRecognition.Properties
{
    /// <summary>
    /// 程序集内嵌的资源
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// 摄像头未开启时的背景图（空白占位图）
        /// </summary>
        internal static Bitmap evmetor_bkg
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("FaceRecognition.Properties.evmetor_bkg.png"))
                {
                    // The outer copy outlives the disposed stream; each get returns a new Bitmap
                    // the caller must dispose.
                    return new Bitmap(new Bitmap(stream));
                }
            }
        }
    }
}
