// Part of the SQL Server stand-in: a plain parameter (commands also accept any other DbParameter, e.g. SqlParameter).
using System.Data;
using System.Data.Common;

namespace Servers.SqlServer
{
    public sealed class SqlServerParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.String;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; } = "";

        public override int Size { get; set; }

        public override string SourceColumn { get; set; } = "";

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }
    }
}
