/*
 * Turns DataTable rows into objects by matching writable public properties to columns, converting
 * each cell to the property's type. The converter also backs an int-to-string shortcut over the
 * generic ToDictionary.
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
        /// <summary>One T per row: each writable property takes the column of its name (case-insensitive), converted to its type.</summary>
        public static List<T> ToTypedList<T>(this DataTable dt) where T : new()
        {
            // Each property's column index is looked up once, not per row. Properties with no
            // matching column are dropped, so those properties keep their default values.
            var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite)
                .Select(p => Tuple.Create(p, dt.Columns.IndexOf(p.Name))).Where(t => t.Item2 >= 0).ToList();
            var ret = new List<T>();
            foreach (DataRow row in dt.Rows)
            {
                var item = new T();
                foreach (var prop in props)
                {
                    // A null cell is skipped, so the property keeps whatever new T() gave it.
                    if (row.IsNull(prop.Item2)) continue;
                    prop.Item1.SetValue(item, ConvertTo(row[prop.Item2], prop.Item1.PropertyType), null);
                }
                ret.Add(item);
            }
            return ret;
        }

        /// <summary>The rows as a dictionary of an int column to a text one (ToDictionary&lt;int, string&gt;).</summary>
        public static Dictionary<int, string> ToDictionary(this DataTable dt, string keyColumn, string valueColumn)
        {
            return dt.ToDictionary<int, string>(keyColumn, valueColumn);
        }

        private static object ConvertTo(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            // A value that already has the target type is returned unchanged.
            if (target.IsInstanceOfType(value)) return value;
            if (target == typeof(string)) return Convert.ToString(value);
            // A text cell becomes true only for "1" or "true" in any case. Any other text, such as
            // "yes", gives false.
            if (target == typeof(bool) && value is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            // Enums are converted through Int32, so a stored 2 becomes
            // Organizacao.TipoOrganizacao.EpocasRecurso.
            if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt32(value));
            // The fallback converts to the unwrapped type, so a nullable property receives its
            // underlying value.
            return Convert.ChangeType(value, target);
        }
    }
}
