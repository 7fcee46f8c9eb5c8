// Part of the SQL Server stand-in: a transaction over the SQLite transaction of the connection.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Servers.SqlServer
{
    public sealed class SqlServerTransaction : DbTransaction
    {
        private readonly SqlServerConnection connection;

        internal SqlServerTransaction(SqlServerConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; private set; }

        protected override DbConnection DbConnection
        {
            get { return Inner == null ? null : connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            // This is always ReadCommitted, whatever level was asked for, while SqlTransaction
            // reports the level it was begun with.
            get { return IsolationLevel.ReadCommitted; }
        }

        public override void Commit()
        {
            Inner.Commit();
            End();
        }

        public override void Rollback()
        {
            Inner.Rollback();
            End();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Inner != null)
            {
                Inner.Dispose();
                End();
            }
            base.Dispose(disposing);
        }

        private void End()
        {
            Inner = null;
            connection.CurrentTransaction = null;
        }
    }
}
