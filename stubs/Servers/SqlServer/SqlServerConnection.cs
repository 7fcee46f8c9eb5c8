// Part of the SQL Server stand-in: a connection to one database of a folder of SQLite files, the others attached.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Servers.SqlServer
{
    public sealed class SqlServerConnection : DbConnection
    {
        private static readonly object CreationLock = new object();
        private static readonly HashSet<string> CatalogedFolders = new HashSet<string>(StringComparer.Ordinal);

        private string connectionString = "";
        private string folder = "";
        private string database = "";
        private SqliteConnection inner;

        internal SqliteConnection Inner
        {
            get { return inner; }
        }

        internal SqlServerTransaction CurrentTransaction { get; set; }

        public override string ConnectionString
        {
            get
            {
                return connectionString;
            }
            set
            {
                connectionString = value ?? "";
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                // Data Source names a folder of SQLite files, not a server; a relative path is
                // resolved against the application's base folder.
                folder = Setting(builder, "Data Source", "Server", "Address", "Addr");
                database = Setting(builder, "Initial Catalog", "Database");
            }
        }

        public override string Database
        {
            get { return database; }
        }

        public override string DataSource
        {
            get { return folder; }
        }

        public override string ServerVersion
        {
            // A fixed value, where SqlConnection reports the server's own version.
            get { return "15.00.0000"; }
        }

        public override ConnectionState State
        {
            get { return inner == null ? ConnectionState.Closed : ConnectionState.Open; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            // On a closed connection this only swaps the name, where SqlConnection.ChangeDatabase
            // throws InvalidOperationException.
            bool open = inner != null;
            Close();
            database = databaseName;
            if (open)
            {
                Open();
            }
        }

        public override void Open()
        {
            if (inner != null)
            {
                return;
            }
            string path = ResolveFolder(folder);
            // Unlike SqlConnection, opening can create the databases: when the folder holds no .db
            // file, each .sql script of the Schema folder becomes a database, and any matching
            // seed script in the folder is then run.
            EnsureCreated(path);
            string file = DatabaseFile(path, database);
            // An empty Initial Catalog fails here too, where SqlConnection falls back to the
            // login's default database.
            if (file == null)
            {
                throw new SqlServerException("Cannot open database \"" + database + "\" requested by the login. The login failed.");
            }
            database = Path.GetFileNameWithoutExtension(file);
            inner = OpenFile(path, file);
            lock (CreationLock)
            {
                if (CatalogedFolders.Add(path))
                {
                    Catalog(inner, database);
                }
            }
        }

        public override void Close()
        {
            if (inner != null)
            {
                if (CurrentTransaction != null)
                {
                    CurrentTransaction.Dispose();
                }
                inner.Dispose();
                inner = null;
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (inner == null)
            {
                throw new InvalidOperationException("BeginTransaction requires an open connection.");
            }
            // The isolation level is ignored, and a second call replaces the open transaction
            // instead of failing as SqlConnection does for parallel transactions.
            CurrentTransaction = new SqlServerTransaction(this, inner.BeginTransaction());
            return CurrentTransaction;
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlServerCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        private static string Setting(DbConnectionStringBuilder builder, params string[] keys)
        {
            foreach (string key in keys)
            {
                object value;
                if (builder.TryGetValue(key, out value) && value != null)
                {
                    return value.ToString();
                }
            }
            return "";
        }

        private static string ResolveFolder(string dataSource)
        {
            string value = dataSource ?? "";
            if (value.IndexOf("|DataDirectory|", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
                if (string.IsNullOrEmpty(dataDirectory))
                {
                    dataDirectory = AppContext.BaseDirectory;
                }
                int at = value.IndexOf("|DataDirectory|", StringComparison.OrdinalIgnoreCase);
                string rest = value.Substring(at + "|DataDirectory|".Length).TrimStart('\\', '/');
                value = Path.Combine(dataDirectory, rest);
            }
            if (!Path.IsPathRooted(value))
            {
                value = Path.Combine(AppContext.BaseDirectory, value);
            }
            return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
        }

        private static string DatabaseFile(string path, string name)
        {
            if (!Directory.Exists(path) || string.IsNullOrEmpty(name))
            {
                return null;
            }
            return Directory.EnumerateFiles(path, "*.db")
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }

        // Creates every database of the Schema folder, then runs the seed scripts, when the folder holds no database yet.
        private static void EnsureCreated(string path)
        {
            lock (CreationLock)
            {
                if (Directory.Exists(path) && Directory.EnumerateFiles(path, "*.db").Any())
                {
                    return;
                }
                string schemaFolder = Path.Combine(AppContext.BaseDirectory, "Schema");
                if (!Directory.Exists(schemaFolder))
                {
                    return;
                }
                Directory.CreateDirectory(path);
                List<string> names = new List<string>();
                foreach (string script in Directory.EnumerateFiles(schemaFolder, "*.sql").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string name = Path.GetFileNameWithoutExtension(script);
                    names.Add(name);
                    using (SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(path, name + ".db"), Pooling = false }.ToString()))
                    {
                        connection.Open();
                        RegisterFunctions(connection);
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = TSqlTranslator.Translate(File.ReadAllText(script), name);
                            command.ExecuteNonQuery();
                        }
                        CreateDateTriggers(connection);
                    }
                }
                foreach (string name in names)
                {
                    string seed = Path.Combine(path, name + ".seed.sql");
                    if (!File.Exists(seed))
                    {
                        continue;
                    }
                    string file = Path.Combine(path, name + ".db");
                    using (SqliteConnection connection = OpenFile(path, file))
                    {
                        Catalog(connection, name);
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = TSqlTranslator.Translate(File.ReadAllText(seed), name);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        // Dates written as text in any form SQL Server accepts ('20240901', '2024-09-01') are kept as the stored text.
        private static void CreateDateTriggers(SqliteConnection connection)
        {
            Dictionary<string, List<string>> dates = new Dictionary<string, List<string>>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT m.name, p.name, p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (SqlValues.TypeOfDeclared(reader.GetString(2)) == typeof(DateTime))
                        {
                            List<string> columns;
                            if (!dates.TryGetValue(reader.GetString(0), out columns))
                            {
                                dates[reader.GetString(0)] = columns = new List<string>();
                            }
                            columns.Add("\"" + reader.GetString(1) + "\"");
                        }
                    }
                }
            }
            foreach (KeyValuePair<string, List<string>> table in dates)
            {
                string update = "UPDATE \"" + table.Key + "\" SET " + string.Join(", ", table.Value.Select(c => c + " = tsql_datetime(" + c + ")"))
                    + " WHERE rowid = NEW.rowid; END;";
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE TRIGGER \"" + table.Key + "_dates_insert\" AFTER INSERT ON \"" + table.Key + "\" BEGIN " + update
                        + " CREATE TRIGGER \"" + table.Key + "_dates_update\" AFTER UPDATE OF " + string.Join(", ", table.Value) + " ON \"" + table.Key + "\" BEGIN " + update;
                    command.ExecuteNonQuery();
                }
            }
        }

        private static SqliteConnection OpenFile(string path, string file)
        {
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            connection.Open();
            foreach (string other in Directory.EnumerateFiles(path, "*.db"))
            {
                if (string.Equals(other, file, StringComparison.Ordinal))
                {
                    continue;
                }
                using (SqliteCommand attach = connection.CreateCommand())
                {
                    attach.CommandText = "ATTACH DATABASE @file AS \"" + Path.GetFileNameWithoutExtension(other).Replace("\"", "\"\"") + "\"";
                    attach.Parameters.AddWithValue("@file", other);
                    attach.ExecuteNonQuery();
                }
            }
            RegisterFunctions(connection);
            return connection;
        }

        // Learns the columns of every table, and which are declared with a character type (so that "+" between them is concatenation).
        private static void Catalog(SqliteConnection connection, string database)
        {
            List<string> schemas = new List<string>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA database_list";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        schemas.Add(reader.GetString(1));
                    }
                }
            }
            foreach (string schema in schemas)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT m.name, p.name, p.type FROM \"" + schema + "\".sqlite_master m JOIN pragma_table_info(m.name, '" + schema + "') p WHERE m.type = 'table'";
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TSqlTranslator.DeclareColumn(schema == "main" ? database : schema, reader.GetString(0), reader.GetString(1),
                                SqlValues.TypeOfDeclared(reader.GetString(2)) == typeof(string));
                        }
                    }
                }
            }
        }

        private static void RegisterFunctions(SqliteConnection connection)
        {
            connection.CreateFunction<object, object>("tsql_datetime", x => SqlValues.ToDateTimeText(x), true);
            connection.CreateFunction<object, object, object>("tsql_left", (x, n) => Cut(x, n, true), true);
            connection.CreateFunction<object, object, object>("tsql_right", (x, n) => Cut(x, n, false), true);
            connection.CreateFunction<object, object>("tsql_len", x => IsNull(x) ? null : (object)Text(x).TrimEnd(' ').Length, true);
            connection.CreateFunction<object>("tsql_getdate", () => SqlValues.FormatDateTime(DateTime.Now), false);
            connection.CreateFunction<object, object>("tsql_year", x => DatePart(x, d => d.Year), true);
            connection.CreateFunction<object, object>("tsql_month", x => DatePart(x, d => d.Month), true);
            connection.CreateFunction<object, object>("tsql_day", x => DatePart(x, d => d.Day), true);
            connection.CreateFunction<object, object>("tsql_isnumeric", x => IsNumeric(x) ? 1 : 0, true);
        }

        private static bool IsNull(object value)
        {
            return value == null || value is DBNull;
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Cut(object value, object count, bool left)
        {
            if (IsNull(value) || IsNull(count))
            {
                return null;
            }
            string text = Text(value);
            // A negative count gives an empty string and a count past the end gives the whole
            // text, where SQL Server's LEFT and RIGHT reject a negative length with an error; for
            // example tsql_left('abc', -1) gives ''.
            int n = Math.Max(0, Math.Min(text.Length, Convert.ToInt32(count, CultureInfo.InvariantCulture)));
            return left ? text.Substring(0, n) : text.Substring(text.Length - n);
        }

        private static object DatePart(object value, Func<DateTime, int> part)
        {
            object text = SqlValues.ToDateTimeText(value);
            return text == null ? null : (object)part(SqlValues.ParseDateTime((string)text));
        }

        private static bool IsNumeric(object value)
        {
            if (IsNull(value))
            {
                return false;
            }
            if (value is long || value is double)
            {
                return true;
            }
            decimal number;
            string text = Text(value).Trim();
            return text.Length > 0 && decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowCurrencySymbol | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out number);
        }
    }
}
