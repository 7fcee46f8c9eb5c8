// Stand-in for ServiceStack.OrmLite (old v3 API): the connection that OrmLite hands out, which keeps its open transaction
// and puts every command it creates in it (as OrmLite's OrmLiteConnection does).
using System.Data;

namespace ServiceStack.OrmLite
{
    public class OrmLiteConnection : IDbConnection
    {
        public OrmLiteConnection(IDbConnection dbConnection)
        {
            DbConnection = dbConnection;
        }

        public IDbConnection DbConnection { get; private set; }

        /// <summary>The open transaction (null once it is committed, rolled back or disposed).</summary>
        public IDbTransaction Transaction { get; internal set; }

        public string ConnectionString
        {
            get { return DbConnection.ConnectionString; }
            set { DbConnection.ConnectionString = value; }
        }

        public int ConnectionTimeout
        {
            get { return DbConnection.ConnectionTimeout; }
        }

        public string Database
        {
            get { return DbConnection.Database; }
        }

        public ConnectionState State
        {
            get { return DbConnection.State; }
        }

        public IDbTransaction BeginTransaction()
        {
            return BeginTransaction(IsolationLevel.Unspecified);
        }

        public IDbTransaction BeginTransaction(IsolationLevel il)
        {
            var tx = new OrmLiteTransaction(this, DbConnection.BeginTransaction(il));
            Transaction = tx;
            return tx;
        }

        public void ChangeDatabase(string databaseName)
        {
            DbConnection.ChangeDatabase(databaseName);
        }

        public void Close()
        {
            DbConnection.Close();
        }

        public IDbCommand CreateCommand()
        {
            var cmd = DbConnection.CreateCommand();
            var tx = Transaction as OrmLiteTransaction;
            if (tx != null)
            {
                cmd.Transaction = tx.Inner;
            }
            return cmd;
        }

        public void Open()
        {
            DbConnection.Open();
        }

        public void Dispose()
        {
            if (Transaction != null)
            {
                Transaction.Dispose();
            }
            DbConnection.Dispose();
        }
    }

    public class OrmLiteTransaction : IDbTransaction
    {
        private readonly OrmLiteConnection connection;

        public OrmLiteTransaction(OrmLiteConnection connection, IDbTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        public IDbTransaction Inner { get; private set; }

        public IDbConnection Connection
        {
            get { return connection; }
        }

        public IsolationLevel IsolationLevel
        {
            get { return Inner.IsolationLevel; }
        }

        public void Commit()
        {
            Inner.Commit();
            End();
        }

        public void Rollback()
        {
            Inner.Rollback();
            End();
        }

        public void Dispose()
        {
            Inner.Dispose();
            End();
        }

        private void End()
        {
            if (connection.Transaction == this)
            {
                connection.Transaction = null;
            }
        }
    }
}
