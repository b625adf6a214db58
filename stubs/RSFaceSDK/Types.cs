// Stand-in for the ReadSense USB face camera SDK (RSFaceSDK): the frame, face result and callback types.
using System;
using System.Runtime.InteropServices;

namespace RSFaceSDK
{
    /// <summary>
    /// 每帧回调：obj为StartFaceCapture传入的上下文，imgArr指向LPXImage，capResult指向faceCnt个RSCapResult
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int CapFrameCallBackFun(IntPtr obj, IntPtr imgArr, int faceCnt, IntPtr capResult);

    /// <summary>
    /// 帧数据格式
    /// </summary>
    public enum ImageFormat
    {
        XPF_PIX_FORMAT_BIN_JPEG = 0x0401
    }

    /// <summary>
    /// 一帧图像
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LPXImage
    {
        public ImageFormat nFormat;
        public IntPtr pData;
        public int nBufLength;
    }

    /// <summary>
    /// 一张人脸的抓拍结果
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct RSCapResult
    {
        public int face_left;
        public int face_top;
        public int face_width;
        public int face_height;
        /// <summary>
        /// 正脸程度（0-1，越大越正）
        /// </summary>
        public float face_front;
        /// <summary>
        /// 模糊程度（0-1，越小越清晰）
        /// </summary>
        public float face_blur;
        /// <summary>
        /// 抓拍时间（UNIX秒）
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string capture_at;
    }

    /// <summary>
    /// 非托管数据转换
    /// </summary>
    public static class TypeConver
    {
        public static LPXImage ToLPXImage(IntPtr ptr)
        {
            return (LPXImage)Marshal.PtrToStructure(ptr, typeof(LPXImage));
        }

        public static RSCapResult[] ToRSCapResultArray(IntPtr ptr, int count)
        {
            RSCapResult[] arr = new RSCapResult[count];
            int size = Marshal.SizeOf(typeof(RSCapResult));
            for (int i = 0; i < count; i++)
            {
                arr[i] = (RSCapResult)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + i * size), typeof(RSCapResult));
            }
            return arr;
        }

        public static byte[] ToByteArray(IntPtr ptr, int length)
        {
            byte[] buffer = new byte[length];
            Marshal.Copy(ptr, buffer, 0, length);
            return buffer;
        }
    }
}
