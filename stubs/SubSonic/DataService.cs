// Stand-in for SubSonic 2.x: opens a table's connection (its <connectionStrings> entry) and converts values.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace SubSonic
{
    internal static class DataService
    {
        private static readonly string[] DateFormats = { "yyyyMMdd HH:mm:ss.fff", "yyyyMMdd HH:mm:ss", "yyyyMMdd", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };

        internal static DbConnection Open(string providerName)
        {
            // The entry is looked up by the given name directly in <connectionStrings>, whereas
            // SubSonic 2.x finds its providers in the SubSonicService configuration section, each
            // naming a connection string.
            ConnectionStringSettings entry = ConfigurationManager.ConnectionStrings[providerName];
            if (entry == null)
            {
                throw new ConfigurationErrorsException("Connection string '" + providerName + "' not found.");
            }
            DbConnection connection = DbProviderFactories.GetFactory(entry.ProviderName).CreateConnection();
            connection.ConnectionString = entry.ConnectionString;
            connection.Open();
            return connection;
        }

        internal static DbCommand Command(DbConnection connection, string sql, IList<object> parameters)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < parameters.Count; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = parameters[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        internal static TValue ChangeType<TValue>(object value)
        {
            return value == null || value is DBNull ? default(TValue) : (TValue)ChangeType(value, typeof(TValue));
        }

        internal static object ChangeType(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (target == typeof(DateTime) && value is string)
            {
                return DateTime.ParseExact(((string)value).Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            if (target == typeof(bool) && value is string)
            {
                string text = ((string)value).Trim();
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (target.IsEnum)
            {
                return Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture));
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>A value for a parameter compared with or written to a column: converted to the column's type where it can be
        /// (as SQL Server would convert it), else left for the server.</summary>
        internal static object ToDbValue(object value, TableSchema.TableColumn column)
        {
            Type type = column == null ? null : TypeOf(column.DataType);
            if (type == null || value == null || value is DBNull)
            {
                return value;
            }
            try
            {
                return ChangeType(value, type);
            }
            catch (FormatException)
            {
                return value;
            }
            catch (InvalidCastException)
            {
                return value;
            }
        }

        private static Type TypeOf(DbType type)
        {
            switch (type)
            {
                case DbType.Int32: return typeof(int);
                case DbType.Int64: return typeof(long);
                case DbType.Int16: return typeof(short);
                case DbType.Byte: return typeof(byte);
                case DbType.Boolean: return typeof(bool);
                case DbType.Decimal:
                case DbType.Currency: return typeof(decimal);
                case DbType.Double: return typeof(double);
                case DbType.Single: return typeof(float);
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2: return typeof(DateTime);
                case DbType.String:
                case DbType.AnsiString:
                case DbType.StringFixedLength:
                case DbType.AnsiStringFixedLength: return typeof(string);
                case DbType.Binary: return typeof(byte[]);
                default: return null;
            }
        }
    }
}
