/*
 * Runs SQL against the database named by a BdItem, finding its connection string in the
 * application configuration by the enum's name. Each Q or X call opens its own connection, runs
 * one command with the given parameters and disposes everything before returning.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using InovarMais.Core.Shared;

namespace InovarMais.Core
{
    /// <summary>Data access of the framework: each BdItem is the &lt;connectionStrings&gt; entry of its name, opened through its provider.</summary>
    public static partial class SQL
    {
        public static readonly SqlParameter[] EmptyParam = new SqlParameter[0];

        /// <summary>
        /// A null value becomes DBNull.Value, since a parameter whose Value is null is sent as not
        /// supplied and the command fails.
        /// </summary>
        public static SqlParameter Parameter<T>(string name, T value)
        {
            return new SqlParameter(name, (object)value ?? DBNull.Value);
        }

        public static DbConnection Open(BdItem bd)
        {
            var cs = ConfigurationManager.ConnectionStrings[bd.ToString()];
            if (cs == null)
                throw new ConfigurationErrorsException("Connection string '" + bd + "' not found.");
            // The provider comes from the entry's providerName, so it must be registered with
            // DbProviderFactories; the connection is returned open and the caller disposes it.
            var connection = DbProviderFactories.GetFactory(cs.ProviderName).CreateConnection();
            connection.ConnectionString = cs.ConnectionString;
            connection.Open();
            return connection;
        }

        public static DataTable Q(BdItem bd, string sql, params SqlParameter[] parameters)
        {
            using (var connection = Open(bd))
            using (var command = Command(connection, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                var dt = new DataTable();
                // Load reads the whole result before the reader and connection are disposed, so
                // the returned table stays usable afterwards.
                dt.Load(reader);
                return dt;
            }
        }

        /// <summary>
        /// Returns the affected row count; NewModelPersistence.SerializeModel inserts when its
        /// UPDATE reports 0.
        /// </summary>
        public static int X(BdItem bd, string sql, params SqlParameter[] parameters)
        {
            using (var connection = Open(bd))
            using (var command = Command(connection, sql, parameters))
                return command.ExecuteNonQuery();
        }

        public static string GetBdName(BdItem bd)
        {
            var cs = ConfigurationManager.ConnectionStrings[bd.ToString()];
            if (cs == null) return bd.ToString();
            var builder = new DbConnectionStringBuilder { ConnectionString = cs.ConnectionString };
            object name;
            // Tries Initial Catalog, then Database, matching keys without regard to case; when
            // neither is present the enum name is returned.
            if (builder.TryGetValue("Initial Catalog", out name) || builder.TryGetValue("Database", out name))
                return name.ToString();
            return bd.ToString();
        }

        public static bool CanConnectTo(BdItem bd)
        {
            try
            {
                using (Open(bd))
                    return true;
            }
            catch
            {
                // Any failure, including a missing configuration entry, reads as false.
                return false;
            }
        }

        private static DbCommand Command(DbConnection connection, string sql, SqlParameter[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            if (parameters != null)
                command.Parameters.AddRange(parameters);
            return command;
        }
    }
}
