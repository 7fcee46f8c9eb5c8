using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarMais.Core.Extensions.Data
{
    public static partial class DataExtensions
    {
        /// <summary>The column's value converted to T, or the default when it is missing, null or not convertible.</summary>
        public static T Try<T>(this DataRow row, string column, T defaultValue)
        {
            // A missing column or a null cell returns the default without any conversion.
            if (!row.Table.Columns.Contains(column) || row.IsNull(column)) return defaultValue;
            var value = row[column];
            // A value that is already a T needs no conversion.
            if (value is T typed) return typed;
            try
            {
                return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            }
            catch
            {
                // Any conversion failure, for example "abc" to int, gives the default.
                return defaultValue;
            }
        }

        public static string Try(this DataRow row, string column)
        {
            // A missing column or a null cell gives an empty string.
            return row.Try(column, "");
        }

        /// <summary>The distinct non-null values of a column, as int.</summary>
        public static List<int> Distinct(this DataTable dt, string column)
        {
            // Null cells are skipped and repeated values collapse into one.
            return dt.Rows.Cast<DataRow>().Where(r => !r.IsNull(column)).Select(r => Convert.ToInt32(r[column])).Distinct().ToList();
        }

        /// <summary>The first column, as int.</summary>
        public static List<int> ColumnAsList(this DataTable dt)
        {
            // Unlike Distinct, this keeps duplicates and follows row order; only null cells are
            // dropped.
            return dt.Rows.Cast<DataRow>().Where(r => !r.IsNull(0)).Select(r => Convert.ToInt32(r[0])).ToList();
        }
    }
}
