/*
 * Names the database table for an entity class; EntityDescriptor reads it from the class itself
 * and not from base classes.
 */
using System;

namespace EVMETOR.Core.Data.Mapping
{
    /// <summary>
    /// 实体对应的数据表名；未标注时表名即类名
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}
