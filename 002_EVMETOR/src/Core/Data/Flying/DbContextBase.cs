/*
 * Implements IDbContext on top of a DbSession supplied by a driver subclass. Entity queries are
 * handed to DbQuery, raw SQL runs through the session and RowMapper, and inserts are built here as
 * parameterized SQL. The context owns the session, so disposing the context disposes the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace EVMETOR.Core.Data.Flying
{
    /// <summary>
    /// IDbContext 的通用实现，由各数据库驱动提供会话
    /// </summary>
    public abstract class DbContextBase : IDbContext
    {
        private readonly DbSession _session;

        protected DbContextBase(DbSession session)
        {
            _session = session;
        }

        public IDbSession Session
        {
            get { return _session; }
        }

        public IQuery<T> Query<T>() where T : new()
        {
            return new DbQuery<T>(this);
        }

        public List<T> SqlQuery<T>(string sql, CommandType cmdType = CommandType.Text, params DbParameter[] parameters)
        {
            using (var reader = _session.ExecuteReader(sql, cmdType, parameters))
            {
                return RowMapper.ReadAll<T>(reader);
            }
        }

        public T Insert<T>(T entity)
        {
            var descriptor = EntityDescriptor.Get(typeof(T));
            var columns = new List<string>();
            var values = new List<string>();
            var parameters = new List<DbParameter>();
            foreach (var c in descriptor.Columns)
            {
                var name = "@P_" + parameters.Count;
                columns.Add(SqlTranslator.Quote(c.ColumnName));
                values.Add(name);
                parameters.Add(new FakeParameter(name, c.Property.GetValue(entity, null)));
            }
            var sql = "INSERT INTO " + SqlTranslator.Quote(descriptor.TableName) + " (" + string.Join(",", columns) + ") VALUES (" + string.Join(",", values) + ")";
            _session.ExecuteNonQuery(sql, CommandType.Text, parameters.ToArray());
            return entity;
        }

        public void Dispose()
        {
            _session.Dispose();
        }
    }
}
