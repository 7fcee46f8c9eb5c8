// Part of the SQL Server stand-in: the error it throws where SQL Server would report one.
using System;
using System.Data.Common;

namespace Servers.SqlServer
{
    public sealed class SqlServerException : DbException
    {
        public SqlServerException(string message)
            : base(message)
        {
        }

        public SqlServerException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
