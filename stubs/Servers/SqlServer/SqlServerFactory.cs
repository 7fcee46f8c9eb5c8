// Part of the SQL Server stand-in: the provider factory that hosts register in place of SqlClient.
using System.Data.Common;

namespace Servers.SqlServer
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        private SqlServerFactory()
        {
        }

        public override DbConnection CreateConnection()
        {
            return new SqlServerConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlServerCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new SqlServerParameter();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new SqlServerDataAdapter();
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            // A plain builder with no SQL Server keywords or checks, unlike SqlClientFactory,
            // which returns SqlConnectionStringBuilder.
            return new DbConnectionStringBuilder();
        }
    }
}
