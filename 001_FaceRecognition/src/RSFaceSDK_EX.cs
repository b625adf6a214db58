/*
 * Wraps a native face portal library through P/Invoke and feeds it Emgu CV images converted to raw
 * BGR bytes. A session runs login, device registration, recognition or customer creation against a
 * group, then logout. PortalRecognition expects a handle that is already logged in, while
 * CreateCustomer runs its whole session itself. Both return small negative codes and pass the
 * native result back through a ref parameter.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using Emgu.CV;
using FaceRecognition.Common;
using FaceRecognition.Model;

namespace FaceRecognition
{
    /// <summary>
    /// 微人脸（FacePortal.dll）接口封装
    /// </summary>
    public class RSFaceSDK_EX
    {
        /// <summary>
        /// 平台账号
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct admin_s
        {
            /// <summary>
            /// LPStr marshals each field as an ANSI null-terminated string; the struct is passed by
            /// ref to login.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string phone;
            [MarshalAs(UnmanagedType.LPStr)]
            public string password;
        }

        [DllImport("FacePortal.dll", EntryPoint = "rsFacePortalLogin", CallingConvention = CallingConvention.StdCall)]
        private static extern int rsFacePortalLogin(out IntPtr rsHandle, ref admin_s admin);

        [DllImport("FacePortal.dll", EntryPoint = "rsFacePortalLogout", CallingConvention = CallingConvention.StdCall)]
        private static extern int rsFacePortalLogout(ref IntPtr rsHandle);

        [DllImport("FacePortal.dll", EntryPoint = "rsFacePortalRegisterDevice", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int rsFacePortalRegisterDevice(IntPtr rsHandle, string deviceId);

        /// <summary>
        /// Writes the matched person id into personUuid. CreateCustomer reads a return of 0 as a
        /// match, 1 as no gallery, a negative value as an error, and other positive values as a
        /// face not in the group.
        /// </summary>
        [DllImport("FacePortal.dll", EntryPoint = "rsFacePortalRecognition", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int rsFacePortalRecognition(IntPtr rsHandle, byte[] data, int length, string groupId, StringBuilder personUuid, int size);

        [DllImport("FacePortal.dll", EntryPoint = "rsFacePortalCreateCustomer", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int rsFacePortalCreateCustomer(IntPtr rsHandle, byte[] data, int length, string groupId, StringBuilder personUuid, int size);

        internal class FacePortalSDK
        {
            /// <summary>
            /// 在会员群组中识别人脸（已登录）
            /// </summary>
            /// <returns>0成功（person_uuid为空表示未注册的新面孔），-2注册设备出错，-3识别出错，-100暂无图库（未设置会员群组）；result为接口返回码</returns>
            internal int PortalRecognition(IntPtr rsHandle, Mat mat, FaceSettingData setting, string capture_at, ref string person_uuid, ref int result)
            {
                LogWriter.WriteLog("识别抓拍，capture_at:" + capture_at);
                // The device is registered on every recognition, before any image is sent.
                result = rsFacePortalRegisterDevice(rsHandle, setting.DeviceId);
                if (result != 0)
                {
                    return -2;
                }
                byte[] data = ToBgr(mat);
                StringBuilder uuid = new StringBuilder(64);
                result = rsFacePortalRecognition(rsHandle, data, data.Length, setting.VipGroupId, uuid, uuid.Capacity);
                // Result 1 maps to -100 and negatives map to -3. A result of 0 or any other
                // positive value returns 0, so for result 2, person_uuid is whatever the buffer
                // holds, possibly empty.
                if (result == 1)
                {
                    return -100;
                }
                if (result < 0)
                {
                    return -3;
                }
                person_uuid = uuid.ToString();
                return 0;
            }

            /// <summary>
            /// 登录、识别，未注册过时新建会员，再注销
            /// </summary>
            /// <returns>0成功，-1登录出错，-2注册设备出错，-3识别出错，-4新建出错，-5注销出错，-10已注册，-11抓拍人脸不可用；errorCode为接口返回码</returns>
            internal int CreateCustomer(Mat mat, FaceSettingData setting, string capture_at, ref string vipId, ref int errorCode)
            {
                // Checked before login, so an empty image never opens a native session.
                if (mat == null || mat.Width == 0 || mat.Height == 0)
                {
                    return -11;
                }
                LogWriter.WriteLog("注册抓拍，capture_at:" + capture_at);
                admin_s admin = new admin_s();
                admin.phone = setting.Acc;
                admin.password = setting.Pwd;
                IntPtr handle;
                errorCode = rsFacePortalLogin(out handle, ref admin);
                if (errorCode != 0)
                {
                    return -1;
                }
                // The finally block logs out on every exit after a successful login, including the
                // early returns.
                try
                {
                    errorCode = rsFacePortalRegisterDevice(handle, setting.DeviceId);
                    if (errorCode != 0)
                    {
                        return -2;
                    }
                    byte[] data = ToBgr(mat);
                    StringBuilder uuid = new StringBuilder(64);
                    errorCode = rsFacePortalRecognition(handle, data, data.Length, setting.VipGroupId, uuid, uuid.Capacity);
                    //出错或暂无图库（1）都不能注册
                    if (errorCode < 0 || errorCode == 1)
                    {
                        return -3;
                    }
                    if (errorCode == 0)
                    {
                        // The face is already in the group. Because errorCode is a ref parameter,
                        // the finally block then overwrites it with the logout result, which the
                        // caller sees, while -10 stays the return value.
                        return -10;
                    }
                    // Reuses the same buffer and image bytes; on success, the new person id
                    // replaces what recognition left there.
                    errorCode = rsFacePortalCreateCustomer(handle, data, data.Length, setting.VipGroupId, uuid, uuid.Capacity);
                    if (errorCode != 0)
                    {
                        return -4;
                    }
                    vipId = uuid.ToString();
                }
                finally
                {
                    if (handle != IntPtr.Zero)
                    {
                        int logout = rsFacePortalLogout(ref handle);
                        // The logout result replaces errorCode only when every earlier step
                        // succeeded, so an earlier failure code reaches the caller intact.
                        if (errorCode == 0)
                        {
                            errorCode = logout;
                        }
                    }
                }
                // Reached only after a successful create, when errorCode holds the logout result.
                // A logout of -7 leaves errorCode at -7 and returns -5, with vipId already set.
                return errorCode == 0 ? 0 : -5;
            }

            /// <summary>
            /// 图像转BGR24像素数据（逐行紧排）
            /// </summary>
            private static byte[] ToBgr(Mat mat)
            {
                using (Bitmap bmp = mat.Bitmap)
                {
                    // Locking as Format24bppRgb converts any source format to three bytes per
                    // pixel, in blue, green, red order.
                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    try
                    {
                        int row = bmp.Width * 3;
                        byte[] data = new byte[row * bmp.Height];
                        for (int y = 0; y < bmp.Height; y++)
                        {
                            // Copying row by row drops the stride padding: width 101 gives 303
                            // bytes per row but a stride of 304, so one byte per row is skipped.
                            Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), data, y * row, row);
                        }
                        return data;
                    }
                    finally
                    {
                        bmp.UnlockBits(bd);
                    }
                }
            }
        }
    }
}
