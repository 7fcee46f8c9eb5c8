using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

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

        /// <summary>One T per row, its public properties filled from the columns of the same name (any case).</summary>
        public static List<T> ToTypedList<T>(this DataTable dt) where T : new()
        {
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToList();
            var map = new List<Tuple<PropertyInfo, DataColumn>>();
            foreach (var property in properties)
            {
                var column = dt.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName, property.Name, StringComparison.OrdinalIgnoreCase));
                if (column != null) map.Add(Tuple.Create(property, column));
            }
            var list = new List<T>();
            foreach (DataRow row in dt.Rows)
            {
                var item = new T();
                foreach (var m in map)
                {
                    if (row.IsNull(m.Item2)) continue;
                    var type = Nullable.GetUnderlyingType(m.Item1.PropertyType) ?? m.Item1.PropertyType;
                    var value = row[m.Item2];
                    m.Item1.SetValue(item, type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
                }
                list.Add(item);
            }
            return list;
        }
    }
}
