// Part of the SQL Server stand-in: how values are stored in SQLite and how they come back typed as SQL Server types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Servers.SqlServer
{
    internal static class SqlValues
    {
        private static readonly Regex StoredDateTime = new Regex(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}:\d{2}(\.\d{1,7})?)?$", RegexOptions.Compiled);

        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy.MM.dd", "yyyy/MM/dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-dd HH:mm", "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy"
        };

        public static string FormatDateTime(DateTime value)
        {
            return value.ToString(value.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public static DateTime ParseDateTime(string text)
        {
            DateTime value;
            if (DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                return value;
            }
            throw new FormatException("Conversion failed when converting date and/or time from character string '" + text + "'.");
        }

        public static bool LooksLikeDateTime(string text)
        {
            return StoredDateTime.IsMatch(text);
        }

        // CONVERT(datetime, x): the stored text of the date x stands for.
        public static object ToDateTimeText(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is string text)
            {
                return text.Trim().Length == 0 ? FormatDateTime(new DateTime(1900, 1, 1)) : FormatDateTime(ParseDateTime(text));
            }
            if (value is long || value is double)
            {
                return FormatDateTime(new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
            }
            // SQL Server allows an explicit conversion from binary to datetime, while this stub
            // throws FormatException instead.
            throw new FormatException("Cannot convert a binary value to datetime.");
        }

        // A parameter value as SQLite stores it.
        public static object ToSqlite(object value)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }
            if (value is DateTime date)
            {
                return FormatDateTime(date);
            }
            if (value is DateTimeOffset offset)
            {
                // The offset is dropped and the local time is stored, where a SQL Server
                // datetimeoffset column keeps the offset.
                return FormatDateTime(offset.LocalDateTime);
            }
            if (value is bool flag)
            {
                return flag ? 1 : 0;
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            if (value is Guid || value is char || value is TimeSpan)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (value is decimal number)
            {
                // Decimals are stored as double, so digits beyond double precision are lost,
                // unlike SQL Server's exact decimal storage.
                return (double)number;
            }
            return value;
        }

        // The .NET type SQL Server gives for a declared column type, or null when the type is not one it knows.
        public static Type TypeOfDeclared(string declared)
        {
            if (string.IsNullOrEmpty(declared))
            {
                return null;
            }
            string name = declared.ToLowerInvariant();
            int end = name.IndexOfAny(new[] { '(', ' ' });
            if (end >= 0)
            {
                name = name.Substring(0, end);
            }
            switch (name.Trim())
            {
                case "int":
                case "integer":
                    return typeof(int);
                case "smallint":
                    return typeof(short);
                case "tinyint":
                    return typeof(byte);
                case "bigint":
                    return typeof(long);
                case "bit":
                    return typeof(bool);
                case "datetime":
                case "date":
                case "smalldatetime":
                case "datetime2":
                    return typeof(DateTime);
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    return typeof(decimal);
                case "float":
                    return typeof(double);
                case "real":
                    return typeof(float);
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                case "text":
                case "ntext":
                // SqlClient gives Guid for uniqueidentifier and TimeSpan for time, but both come
                // back as string here.
                case "uniqueidentifier":
                case "time":
                    return typeof(string);
                case "varbinary":
                case "binary":
                case "image":
                    return typeof(byte[]);
                default:
                    return null;
            }
        }

        // The type of a computed column, from the values SQLite gave for it.
        public static Type TypeOfValues(IEnumerable<object> values)
        {
            bool integers = false, reals = false, texts = false, blobs = false, dates = true;
            long min = 0, max = 0;
            foreach (object value in values)
            {
                if (value is long number)
                {
                    integers = true;
                    min = Math.Min(min, number);
                    max = Math.Max(max, number);
                }
                else if (value is double)
                {
                    reals = true;
                }
                else if (value is string text)
                {
                    texts = true;
                    dates = dates && LooksLikeDateTime(text);
                }
                else if (value is byte[])
                {
                    blobs = true;
                }
            }
            if (blobs)
            {
                return typeof(byte[]);
            }
            if (texts)
            {
                return dates && !integers && !reals ? typeof(DateTime) : typeof(string);
            }
            if (reals)
            {
                return typeof(decimal);
            }
            if (integers)
            {
                return min < int.MinValue || max > int.MaxValue ? typeof(long) : typeof(int);
            }
            return typeof(string);
        }

        public static object ToType(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }
            if (type == typeof(string))
            {
                return value is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (type == typeof(DateTime))
            {
                return value is string text ? ParseDateTime(text) : ParseDateTime((string)ToDateTimeText(value));
            }
            if (type == typeof(byte[]))
            {
                return value as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(bool))
            {
                return value is string flag ? (flag.Trim() == "1" || flag.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) : Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            }
            if (value is string number)
            {
                value = decimal.Parse(number.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
