/*
 * Immutable query builder. Each Where or ordering call returns a new DbQuery with its own copy of
 * the lists it changes, so an earlier query object is left as it was and can be run again. ToList,
 * FirstOrDefault and Count each create a fresh SqlTranslator and turn the stored lambdas into
 * T-SQL. They run that SQL on the context's session, and results are mapped with RowMapper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace EVMETOR.Core.Data.Flying
{
    internal class DbQuery<T> : IQuery<T> where T : new()
    {
        private readonly DbContextBase _context;
        /// <summary>
        /// Conditions are kept in call order and joined with AND.
        /// </summary>
        private readonly List<LambdaExpression> _wheres;
        /// <summary>
        /// Ordering keys, where true means descending; the first entry is the primary sort.
        /// </summary>
        private readonly List<KeyValuePair<LambdaExpression, bool>> _orders;

        public DbQuery(DbContextBase context)
            : this(context, new List<LambdaExpression>(), new List<KeyValuePair<LambdaExpression, bool>>())
        {
        }

        private DbQuery(DbContextBase context, List<LambdaExpression> wheres, List<KeyValuePair<LambdaExpression, bool>> orders)
        {
            _context = context;
            _wheres = wheres;
            _orders = orders;
        }

        public IQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            // The list is copied before adding, so the parent query keeps its own conditions.
            var wheres = new List<LambdaExpression>(_wheres) { predicate };
            return new DbQuery<T>(_context, wheres, _orders);
        }

        public IQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            // Starts a new ordering and drops any earlier keys; only ThenByDesc appends.
            return new DbQuery<T>(_context, _wheres, new List<KeyValuePair<LambdaExpression, bool>> { new KeyValuePair<LambdaExpression, bool>(keySelector, false) });
        }

        public IQuery<T> OrderByDesc<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            return new DbQuery<T>(_context, _wheres, new List<KeyValuePair<LambdaExpression, bool>> { new KeyValuePair<LambdaExpression, bool>(keySelector, true) });
        }

        public IQuery<T> ThenByDesc<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            // Adds a descending key after the existing ones. On a query with no ordering yet, it
            // becomes the only key.
            var orders = new List<KeyValuePair<LambdaExpression, bool>>(_orders) { new KeyValuePair<LambdaExpression, bool>(keySelector, true) };
            return new DbQuery<T>(_context, _wheres, orders);
        }

        public List<T> ToList()
        {
            return Select(false);
        }

        public T FirstOrDefault()
        {
            return Select(true).FirstOrDefault();
        }

        public int Count()
        {
            var entity = EntityDescriptor.Get(typeof(T));
            var translator = new SqlTranslator(entity);
            // Uses the same WHERE clause as Select, but no ordering is applied.
            var sql = "SELECT COUNT(1) FROM " + SqlTranslator.Quote(entity.TableName) + WhereClause(translator);
            var result = _context.Session.ExecuteScalar(sql, CommandType.Text, translator.Parameters.ToArray());
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// When first is true, TOP 1 is added, so FirstOrDefault fetches at most one row. Each
        /// column is aliased to its property name so RowMapper's name matching still finds
        /// properties renamed by [Column]. For example, a property Name mapped to user_name yields
        /// [user_name] AS [Name].
        /// </summary>
        private List<T> Select(bool first)
        {
            var entity = EntityDescriptor.Get(typeof(T));
            var translator = new SqlTranslator(entity);
            var sql = new StringBuilder("SELECT ");
            if (first)
            {
                sql.Append("TOP 1 ");
            }
            sql.Append(string.Join(",", entity.Columns.Select(c => SqlTranslator.Quote(c.ColumnName) + " AS " + SqlTranslator.Quote(c.Property.Name))));
            sql.Append(" FROM ").Append(SqlTranslator.Quote(entity.TableName));
            // WHERE is translated before ORDER BY by the same translator, so parameter numbers
            // continue across both clauses and never clash.
            sql.Append(WhereClause(translator));
            if (_orders.Count > 0)
            {
                sql.Append(" ORDER BY ");
                sql.Append(string.Join(",", _orders.Select(o => translator.Translate(o.Key.Body) + (o.Value ? " DESC" : " ASC"))));
            }
            // Parameters are read only after the whole statement is built, because translation
            // adds them as it goes.
            using (var reader = _context.Session.ExecuteReader(sql.ToString(), CommandType.Text, translator.Parameters.ToArray()))
            {
                return RowMapper.ReadAll<T>(reader);
            }
        }

        private string WhereClause(SqlTranslator translator)
        {
            if (_wheres.Count == 0)
            {
                return string.Empty;
            }
            // Example: Where(x => x.Age > 18).Where(x => x.Name == null) gives WHERE ([Age] >
            // @P_0) AND ([Name] IS NULL).
            return " WHERE " + string.Join(" AND ", _wheres.Select(w => translator.Translate(w.Body)));
        }
    }
}
