/*
 * Binds the shared context to SQL Server by giving it a session whose connections come from
 * SqlClientFactory with the given connection string.
 */
using System.Data.SqlClient;

namespace EVMETOR.Core.Data.Flying.Drivers.SqlServer
{
    /// <summary>
    /// SQL Server 上下文（System.Data.SqlClient）
    /// </summary>
    public class MsSqlContext : DbContextBase
    {
        public MsSqlContext(string connString)
            : base(new DbSession(SqlClientFactory.Instance, connString))
        {
        }
    }
}
