/*
 * Contract for running commands and for one transaction at a time, used by the contexts and
 * queries.
 */
using System;
using System.Data;
using System.Data.Common;

namespace EVMETOR.Core.Data.Flying
{
    /// <summary>
    /// 命令执行与事务；事务外每条命令各自打开并归还连接，事务内共用事务的连接
    /// </summary>
    public interface IDbSession : IDisposable
    {
        /// <summary>
        /// 命令超时（秒）
        /// </summary>
        int CommandTimeout { get; set; }

        /// <summary>
        /// Returns the affected row count the provider reports.
        /// </summary>
        int ExecuteNonQuery(string cmdText, CommandType cmdType = CommandType.Text, params DbParameter[] parameters);

        /// <summary>
        /// 无结果或结果为 NULL 时返回 null
        /// </summary>
        object ExecuteScalar(string cmdText, CommandType cmdType = CommandType.Text, params DbParameter[] parameters);

        /// <summary>
        /// 读取器用完须关闭
        /// </summary>
        IDataReader ExecuteReader(string cmdText, CommandType cmdType = CommandType.Text, params DbParameter[] parameters);

        /// <summary>
        /// In DbSession this throws if a transaction is already open; later calls run inside the
        /// transaction until commit or rollback.
        /// </summary>
        void BeginTransaction();

        /// <summary>
        /// In DbSession this throws when no transaction is open, and the transaction is ended even
        /// if the commit fails.
        /// </summary>
        void CommitTransaction();

        /// <summary>
        /// 没有进行中的事务时不做任何事
        /// </summary>
        void RollbackTransaction();
    }
}
