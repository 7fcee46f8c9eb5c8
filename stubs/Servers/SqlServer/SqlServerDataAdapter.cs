// Part of the SQL Server stand-in: a data adapter, so that DataAdapter.Fill works as with SqlDataAdapter.
using System.Data.Common;

namespace Servers.SqlServer
{
    public sealed class SqlServerDataAdapter : DbDataAdapter
    {
    }
}
