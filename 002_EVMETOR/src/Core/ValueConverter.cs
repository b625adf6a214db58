/*
 * Converts raw database or property values to a target type for reflection-based copying. Null and
 * DBNull map to null, and nullable targets are unwrapped to their underlying type.
 */
using System;
using System.Globalization;

namespace EVMETOR.Core
{
    /// <summary>
    /// 数据库值、对象属性值之间的类型转换
    /// </summary>
    internal static class ValueConverter
    {
        /// <summary>
        /// 简单类型：基元、字符串、decimal、日期、byte[] 及其可空类型
        /// </summary>
        public static bool IsSimpleType(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            // byte[] is listed explicitly because arrays are not primitive. Enums and Guid do not
            // count as simple here.
            return t.IsPrimitive || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(byte[]);
        }

        /// <summary>
        /// 把 value 转成 type；null 与 DBNull 返回 null
        /// </summary>
        public static object ChangeType(object value, Type type)
        {
            // Null is returned even for non-nullable value types, so the caller decides what to
            // store.
            if (value == null || value is DBNull)
            {
                return null;
            }
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsInstanceOfType(value))
            {
                return value;
            }
            if (t == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (t == typeof(bool) && value is string)
            {
                return ((string)value).IsTrue();
            }
            // With the invariant culture, text such as "1.5" parses the same on every server. A
            // target that Convert cannot reach, such as Guid from a string, raises
            // InvalidCastException.
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }
}
