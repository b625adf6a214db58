using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace EVMETOR.Core.Data.Flying
{
    public interface IDbContext : IDisposable
    {
        IDbSession Session { get; }

        /// <summary>
        /// 实体查询，表名取 [Table]（否则类名），列名取 [Column]（否则属性名）
        /// </summary>
        IQuery<T> Query<T>() where T : new();

        /// <summary>
        /// 执行 SQL，按列名（不区分大小写）填充 T 的同名属性；T 为简单类型时取第一列
        /// </summary>
        List<T> SqlQuery<T>(string sql, CommandType cmdType = CommandType.Text, params DbParameter[] parameters);

        /// <summary>
        /// 插入实体的全部映射列
        /// </summary>
        T Insert<T>(T entity);
    }
}
