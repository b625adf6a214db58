/*
 * Turns every row of a data reader into a list of T, for both raw SQL and entity queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace EVMETOR.Core.Data.Flying
{
    /// <summary>
    /// 把读取器的行转成对象：列名与属性名相同（不区分大小写）即填充
    /// </summary>
    internal static class RowMapper
    {
        public static List<T> ReadAll<T>(IDataReader reader)
        {
            var list = new List<T>();
            var type = typeof(T);
            // In scalar mode only the first column of each row is read. If ChangeType returns
            // null, the element is default(T), for example 0 in an int list.
            if (ValueConverter.IsSimpleType(type))
            {
                while (reader.Read())
                {
                    var value = ValueConverter.ChangeType(reader.GetValue(0), type);
                    list.Add(value == null ? default(T) : (T)value);
                }
                return list;
            }

            // Columns are matched to properties once, before any rows are read; unmatched columns
            // get null and are skipped for every row. Two columns with the same name fill the same
            // property, and the later one wins.
            var props = new PropertyInfo[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                props[i] = FindProperty(type, reader.GetName(i));
            }
            while (reader.Read())
            {
                // T needs a public parameterless constructor. A property whose column is NULL
                // keeps whatever the constructor set.
                var obj = Activator.CreateInstance<T>();
                for (int i = 0; i < props.Length; i++)
                {
                    if (props[i] == null || reader.IsDBNull(i))
                    {
                        continue;
                    }
                    props[i].SetValue(obj, ValueConverter.ChangeType(reader.GetValue(i), props[i].PropertyType), null);
                }
                list.Add(obj);
            }
            return list;
        }

        /// <summary>
        /// Returns the first public, writable, non-indexer property of a simple type whose name
        /// equals the column name ignoring case. For example, column userid fills property UserId.
        /// </summary>
        private static PropertyInfo FindProperty(Type type, string name)
        {
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.CanWrite && p.GetIndexParameters().Length == 0 && ValueConverter.IsSimpleType(p.PropertyType)
                    && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
            return null;
        }
    }
}
