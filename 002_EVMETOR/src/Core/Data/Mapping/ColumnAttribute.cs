/*
 * Names the database column for a property; EntityDescriptor uses it for column lists, inserts and
 * condition translation.
 */
using System;

namespace EVMETOR.Core.Data.Mapping
{
    /// <summary>
    /// 属性对应的数据列名；未标注时列名即属性名
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}
