/*
 * Builds a dictionary from two columns of a DataTable, converting each key and value with
 * Convert.ChangeType.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace InovarMais.Core.Extensions.Data
{
    public static partial class DataExtensions
    {
        /// <summary>A dictionary of the key column to the value column (the first row of each key; null values give default).</summary>
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this DataTable dt, string keyColumn, string valueColumn)
        {
            var result = new Dictionary<TKey, TValue>();
            foreach (DataRow row in dt.Rows)
            {
                // Rows with a null key are skipped.
                if (row.IsNull(keyColumn))
                {
                    continue;
                }
                var key = (TKey)Convert.ChangeType(row[keyColumn], typeof(TKey));
                // The first row wins. For rows (1, "a") and (1, "b"), the result holds 1 → "a".
                if (!result.ContainsKey(key))
                {
                    // A nullable TValue is unwrapped before conversion, so a cell holding 5 with
                    // TValue int? is converted to int and then cast to int?.
                    result[key] = row.IsNull(valueColumn) ? default(TValue) : (TValue)Convert.ChangeType(row[valueColumn], Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue));
                }
            }
            return result;
        }
    }
}
