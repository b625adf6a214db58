/*
 * Tolerant conversions that return the caller's default instead of throwing.
 */
namespace FaceRecognition.Common
{
    /// <summary>
    /// 字符串转换
    /// </summary>
    public static class SISString
    {
        /// <summary>
        /// 转long，失败时返回默认值
        /// </summary>
        public static long TryLong(string str, long defaultValue)
        {
            long value;
            // Whitespace is trimmed first, so " 42 " gives 42. Null, non-numeric text or a number
            // beyond the long range gives defaultValue.
            if (str != null && long.TryParse(str.Trim(), out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// 转字符串，为null时返回默认值
        /// </summary>
        public static string TryString(this object obj, string defaultValue)
        {
            return obj == null ? defaultValue : obj.ToString();
        }
    }
}
