using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarMais.Core.Extensions.Data
{
    public static partial class DataExtensions
    {
        /// <summary>The first row's first column converted to T, or the default when there is none.</summary>
        public static T FirstCell<T>(this DataTable dt, T defaultValue)
        {
            if (dt.Rows.Count == 0 || dt.Columns.Count == 0) return defaultValue;
            return dt.Rows[0].Try(dt.Columns[0].ColumnName, defaultValue);
        }

        /// <summary>A dictionary of one column's values by another's (the first row of a key wins).</summary>
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this DataTable dt, string keyColumn, string valueColumn)
        {
            var result = new Dictionary<TKey, TValue>();
            foreach (DataRow row in dt.Rows)
            {
                if (row.IsNull(keyColumn)) continue;
                var key = row.Try(keyColumn, default(TKey));
                if (!result.ContainsKey(key))
                    result[key] = row.Try(valueColumn, default(TValue));
            }
            return result;
        }
    }
}
