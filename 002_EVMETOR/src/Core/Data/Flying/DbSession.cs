/*
 * Runs commands through an ADO.NET provider factory. Outside a transaction, each call opens its
 * own connection and releases it when done, or for readers when the reader closes. Between
 * BeginTransaction and CommitTransaction or RollbackTransaction, all calls share the transaction's
 * connection and are enlisted in it. The two transaction fields are the state shared between
 * calls, and nothing here synchronizes access to them.
 */
using System;
using System.Data;
using System.Data.Common;

namespace EVMETOR.Core.Data.Flying
{
    /// <summary>
    /// 基于 ADO.NET 驱动工厂的 IDbSession
    /// </summary>
    public class DbSession : IDbSession
    {
        private readonly DbProviderFactory _factory;
        private readonly string _connectionString;
        /// <summary>
        /// Non-null exactly while a transaction is open; it is set and cleared together with
        /// _transaction.
        /// </summary>
        private DbConnection _transConnection;
        private DbTransaction _transaction;

        public DbSession(DbProviderFactory factory, string connectionString)
        {
            _factory = factory;
            _connectionString = connectionString;
            // Defaults to thirty seconds. The value is read each time a command is created, so a
            // change applies to later commands.
            CommandTimeout = 30;
        }

        public int CommandTimeout { get; set; }

        /// <summary>
        /// If Open fails, the connection is disposed before rethrowing. On success, the caller owns
        /// the open connection.
        /// </summary>
        private DbConnection OpenConnection()
        {
            var conn = _factory.CreateConnection();
            conn.ConnectionString = _connectionString;
            try
            {
                conn.Open();
            }
            catch
            {
                conn.Dispose();
                throw;
            }
            return conn;
        }

        private DbCommand CreateCommand(DbConnection conn, string cmdText, CommandType cmdType, DbParameter[] parameters)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = cmdText;
            cmd.CommandType = cmdType;
            cmd.CommandTimeout = CommandTimeout;
            // Commands on a connection with a pending transaction must carry that transaction;
            // SqlClient refuses to execute them otherwise.
            if (_transaction != null)
            {
                cmd.Transaction = _transaction;
            }
            if (parameters != null)
            {
                // Only name and value are copied into a provider-made parameter, so DbType, Size
                // and Direction on the passed objects are not carried over. Null entries are
                // skipped, a missing @ is added (P_0 becomes @P_0), and a null value is sent as
                // DBNull.
                foreach (var p in parameters)
                {
                    if (p == null)
                    {
                        continue;
                    }
                    var dp = cmd.CreateParameter();
                    var name = p.ParameterName ?? string.Empty;
                    dp.ParameterName = name.StartsWith("@") ? name : "@" + name;
                    dp.Value = p.Value ?? DBNull.Value;
                    cmd.Parameters.Add(dp);
                }
            }
            return cmd;
        }

        public int ExecuteNonQuery(string cmdText, CommandType cmdType = CommandType.Text, params DbParameter[] parameters)
        {
            // Inside a transaction, the shared connection is used and left open. Otherwise the
            // connection is closed when the call ends.
            if (_transaction != null)
            {
                using (var cmd = CreateCommand(_transConnection, cmdText, cmdType, parameters))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
            using (var conn = OpenConnection())
            using (var cmd = CreateCommand(conn, cmdText, cmdType, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar(string cmdText, CommandType cmdType = CommandType.Text, params DbParameter[] parameters)
        {
            object result;
            if (_transaction != null)
            {
                using (var cmd = CreateCommand(_transConnection, cmdText, cmdType, parameters))
                {
                    result = cmd.ExecuteScalar();
                }
            }
            else
            {
                using (var conn = OpenConnection())
                using (var cmd = CreateCommand(conn, cmdText, cmdType, parameters))
                {
                    result = cmd.ExecuteScalar();
                }
            }
            // DBNull and a null result, which the provider gives when there are no rows, both come
            // back as null.
            return result is DBNull ? null : result;
        }

        public IDataReader ExecuteReader(string cmdText, CommandType cmdType = CommandType.Text, params DbParameter[] parameters)
        {
            if (_transaction != null)
            {
                // Here the reader does not close the connection, which belongs to the transaction.
                using (var cmd = CreateCommand(_transConnection, cmdText, cmdType, parameters))
                {
                    return cmd.ExecuteReader();
                }
            }
            // Outside a transaction, CloseConnection passes ownership of the connection to the
            // reader. If creating or executing the command fails, the connection is disposed here
            // instead.
            var conn = OpenConnection();
            try
            {
                using (var cmd = CreateCommand(conn, cmdText, cmdType, parameters))
                {
                    // 关闭读取器时连接一同关闭
                    return cmd.ExecuteReader(CommandBehavior.CloseConnection);
                }
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        public void BeginTransaction()
        {
            // Only one transaction at a time; a second Begin before Commit or Rollback throws.
            if (_transaction != null)
            {
                throw new InvalidOperationException("当前会话已有进行中的事务");
            }
            _transConnection = OpenConnection();
            _transaction = _transConnection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            if (_transaction == null)
            {
                throw new InvalidOperationException("当前会话没有进行中的事务");
            }
            // EndTransaction runs even if Commit throws, so the session leaves transactional mode
            // either way. A later Rollback then does nothing.
            try
            {
                _transaction.Commit();
            }
            finally
            {
                EndTransaction();
            }
        }

        public void RollbackTransaction()
        {
            if (_transaction == null)
            {
                return;
            }
            try
            {
                _transaction.Rollback();
            }
            finally
            {
                EndTransaction();
            }
        }

        /// <summary>
        /// Releases the transaction and its connection and clears both fields, which is what allows
        /// BeginTransaction to be called again.
        /// </summary>
        private void EndTransaction()
        {
            _transaction.Dispose();
            _transaction = null;
            _transConnection.Dispose();
            _transConnection = null;
        }

        /// <summary>
        /// Disposal rolls back any open transaction, so work not committed first is discarded;
        /// without a transaction it does nothing.
        /// </summary>
        public void Dispose()
        {
            RollbackTransaction();
        }
    }
}
