/*
 * Works out, once per entity type, the table name and the mapped columns that queries, inserts and
 * condition translation use. Results are cached for the life of the process, and FindColumn
 * resolves a member from a lambda to its column.
 */
using EVMETOR.Core.Data.Mapping;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace EVMETOR.Core.Data.Flying
{
    /// <summary>
    /// 实体类型与数据表的对应：表名、每个映射属性的列名
    /// </summary>
    internal class EntityDescriptor
    {
        /// <summary>
        /// Entries are never removed. Under concurrent first use, GetOrAdd may run the constructor
        /// more than once for a type, but only one result is stored and returned.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, EntityDescriptor> cache = new ConcurrentDictionary<Type, EntityDescriptor>();

        public string TableName { get; private set; }

        public List<ColumnDescriptor> Columns { get; private set; }

        private readonly Dictionary<string, ColumnDescriptor> _byProperty = new Dictionary<string, ColumnDescriptor>();

        private EntityDescriptor(Type type)
        {
            var table = type.GetCustomAttribute<TableAttribute>(false);
            TableName = table != null ? table.Name : type.Name;
            Columns = new List<ColumnDescriptor>();
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // A property is mapped only if it is public, instance, readable, writable, not an
                // indexer, and of a type ValueConverter.IsSimpleType accepts. Any other property
                // is ignored by queries and inserts.
                if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || !ValueConverter.IsSimpleType(p.PropertyType))
                {
                    continue;
                }
                var column = p.GetCustomAttribute<ColumnAttribute>(true);
                var cd = new ColumnDescriptor { Property = p, ColumnName = column != null ? column.Name : p.Name };
                Columns.Add(cd);
                // Keyed by property name with the default case-sensitive comparer. If two
                // properties share a name, the later one replaces the earlier here, though both
                // stay in Columns.
                _byProperty[p.Name] = cd;
            }
        }

        public static EntityDescriptor Get(Type type)
        {
            return cache.GetOrAdd(type, t => new EntityDescriptor(t));
        }

        /// <summary>
        /// 属性对应的列；非映射属性返回 null
        /// </summary>
        public ColumnDescriptor FindColumn(MemberInfo member)
        {
            ColumnDescriptor cd;
            // Only the member's name is compared, so any member named like a mapped property
            // resolves to that column.
            return _byProperty.TryGetValue(member.Name, out cd) ? cd : null;
        }
    }

    internal class ColumnDescriptor
    {
        public PropertyInfo Property { get; set; }

        public string ColumnName { get; set; }
    }
}
