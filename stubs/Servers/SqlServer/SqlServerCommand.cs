// Part of the SQL Server stand-in: a command whose T-SQL text is turned into SQLite before it runs.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Servers.SqlServer
{
    public sealed class SqlServerCommand : DbCommand
    {
        private readonly SqlServerParameterCollection parameters = new SqlServerParameterCollection();
        private SqlServerConnection connection;

        public override string CommandText { get; set; } = "";

        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (SqlServerConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameters; }
        }

        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Does nothing here, while SqlCommand.Cancel tries to stop a running command.
        /// </summary>
        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        public override int ExecuteNonQuery()
        {
            using (SqliteCommand command = Build())
            {
                return Run(command.ExecuteNonQuery);
            }
        }

        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
            }
        }

        /// <summary>
        /// The behavior argument is ignored, so CommandBehavior.CloseConnection leaves the
        /// connection open, unlike SqlCommand.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            using (SqliteCommand command = Build())
            {
                return Run(() => new SqlServerDataReader(command));
            }
        }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlServerParameter();
        }

        private SqliteCommand Build()
        {
            if (connection == null || connection.Inner == null)
            {
                throw new InvalidOperationException("The command needs an open connection.");
            }
            if (CommandType != CommandType.Text)
            {
                throw new NotSupportedException("The SQL Server stand-in runs text commands only.");
            }
            SqliteCommand command = connection.Inner.CreateCommand();
            command.CommandText = TSqlTranslator.Translate(CommandText, connection.Database);
            command.CommandTimeout = CommandTimeout;
            // The Transaction property is never read: the connection's open transaction is used,
            // while SqlCommand throws when a pending transaction is not assigned to it.
            if (connection.CurrentTransaction != null)
            {
                command.Transaction = connection.CurrentTransaction.Inner;
            }
            foreach (DbParameter parameter in parameters)
            {
                string name = parameter.ParameterName ?? "";
                if (!name.StartsWith("@", StringComparison.Ordinal))
                {
                    name = "@" + name;
                }
                command.Parameters.AddWithValue(name, SqlValues.ToSqlite(parameter.Value));
            }
            return command;
        }

        private T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException e)
            {
                throw new SqlServerException(e.Message + Environment.NewLine + "SQL: " + CommandText, e);
            }
        }
    }
}
