/*
 * Chainable entity query. Where adds AND conditions, OrderBy and OrderByDesc start a new ordering,
 * ThenByDesc appends a descending key, and the last three methods run the query.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace EVMETOR.Core.Data.Flying
{
    /// <summary>
    /// 实体查询；每个方法返回新的查询，执行方法每次调用都访问数据库
    /// </summary>
    public interface IQuery<T>
    {
        IQuery<T> Where(Expression<Func<T, bool>> predicate);

        IQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);

        IQuery<T> OrderByDesc<TKey>(Expression<Func<T, TKey>> keySelector);

        IQuery<T> ThenByDesc<TKey>(Expression<Func<T, TKey>> keySelector);

        List<T> ToList();

        T FirstOrDefault();

        int Count();
    }
}
