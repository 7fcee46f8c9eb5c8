using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace InovarMais.Core.Extensions.Data
{
    public static partial class DataExtensions
    {
        /// <summary>One T per row: each public settable property takes the column of its name (any case), converted; missing or null columns leave the default.</summary>
        public static List<T> ToTypedList<T>(this DataTable dt) where T : new()
        {
            var propriedades = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToList();
            var colunas = propriedades.Select(p => dt.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName, p.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            var lista = new List<T>();
            foreach (DataRow row in dt.Rows)
            {
                var item = new T();
                for (int i = 0; i < propriedades.Count; i++)
                {
                    if (colunas[i] == null || row.IsNull(colunas[i]))
                    {
                        continue;
                    }
                    var tipo = Nullable.GetUnderlyingType(propriedades[i].PropertyType) ?? propriedades[i].PropertyType;
                    var valor = row[colunas[i]];
                    propriedades[i].SetValue(item, tipo.IsInstanceOfType(valor) ? valor : Convert.ChangeType(valor, tipo), null);
                }
                lista.Add(item);
            }
            return lista;
        }

        /// <summary>A dictionary of the key column to the value column (the first row of each key; null values give default).</summary>
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this DataTable dt, string keyColumn, string valueColumn)
        {
            var result = new Dictionary<TKey, TValue>();
            foreach (DataRow row in dt.Rows)
            {
                if (row.IsNull(keyColumn))
                {
                    continue;
                }
                var key = (TKey)Convert.ChangeType(row[keyColumn], typeof(TKey));
                if (!result.ContainsKey(key))
                {
                    result[key] = row.IsNull(valueColumn) ? default(TValue) : (TValue)Convert.ChangeType(row[valueColumn], Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue));
                }
            }
            return result;
        }
    }
}
