/*
 * Helpers for reading loose boolean text and for copying objects into new types by property name.
 * Map passes to MapObject, which picks by target type: value conversion, element-by-element list
 * mapping, or property copying. CopyProperties calls back into MapObject for nested values, so an
 * object graph is rebuilt level by level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace EVMETOR.Core
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// "Y"、"1"、"true"（不区分大小写，忽略首尾空格）为真，其余（含 null）为假
        /// </summary>
        public static bool IsTrue(this string value)
        {
            if (value == null)
            {
                return false;
            }
            // Examples: " y " and "TRUE" are true; "yes", "0" and "" are false.
            var v = value.Trim();
            return v == "1" || v.Equals("Y", StringComparison.OrdinalIgnoreCase) || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 按同名属性把对象复制成 T；源为集合而 T 为 List&lt;X&gt; 时逐个映射
        /// </summary>
        public static T Map<T>(this object source)
        {
            var result = MapObject(source, typeof(T));
            // A null source, or a mapping that gives null, yields default(T), for example 0 for
            // int.
            return result == null ? default(T) : (T)result;
        }

        private static object MapObject(object source, Type targetType)
        {
            if (source == null)
            {
                return null;
            }
            if (ValueConverter.IsSimpleType(targetType))
            {
                return ValueConverter.ChangeType(source, targetType);
            }
            // Any enumerable source is accepted, but only List<X> targets get element mapping;
            // other collection targets fall through to property copying.
            if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(List<>) && source is IEnumerable)
            {
                var elementType = targetType.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(targetType);
                foreach (var item in (IEnumerable)source)
                {
                    list.Add(MapObject(item, elementType));
                }
                return list;
            }
            return CopyProperties(source, targetType);
        }

        private static object CopyProperties(object source, Type targetType)
        {
            // targetType needs a public parameterless constructor. A target property with no
            // readable source property of the same case-sensitive name keeps its default value.
            var target = Activator.CreateInstance(targetType);
            var sourceType = source.GetType();
            foreach (var tp in targetType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!tp.CanWrite || tp.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                var sp = sourceType.GetProperty(tp.Name, BindingFlags.Public | BindingFlags.Instance);
                if (sp == null || !sp.CanRead || sp.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                var value = sp.GetValue(source, null);
                if (value == null)
                {
                    // Null is written only where it can be held, in reference and Nullable types;
                    // a non-nullable target such as int keeps 0.
                    if (!tp.PropertyType.IsValueType || Nullable.GetUnderlyingType(tp.PropertyType) != null)
                    {
                        tp.SetValue(target, null, null);
                    }
                    continue;
                }
                // Simple values that already fit are assigned as they are. Everything else goes
                // back through MapObject, so a nested object is copied into a new instance rather
                // than shared.
                if (tp.PropertyType.IsInstanceOfType(value) && ValueConverter.IsSimpleType(tp.PropertyType))
                {
                    tp.SetValue(target, value, null);
                }
                else
                {
                    tp.SetValue(target, MapObject(value, tp.PropertyType), null);
                }
            }
            return target;
        }
    }
}
