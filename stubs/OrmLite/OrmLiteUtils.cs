// Stand-in for ServiceStack.OrmLite (old v3 API): commands, parameters and the mapping of result rows to objects.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace ServiceStack.OrmLite
{
    internal static class OrmLiteUtils
    {
        public static bool IsSimpleType(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(DateTimeOffset) || t == typeof(Guid) || t == typeof(TimeSpan) || t == typeof(byte[]);
        }

        public static string Quote(string name)
        {
            return "[" + name + "]";
        }

        public static string Table(ModelDefinition def)
        {
            return Quote(def.ModelName);
        }

        /// <summary>A command on the connection, in its open OrmLite transaction if any.</summary>
        public static IDbCommand CreateCommand(IDbConnection conn, string sql)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        /// <summary>Adds a parameter @pN and gives its name.</summary>
        public static string AddParam(IDbCommand cmd, object value)
        {
            var name = "@p" + cmd.Parameters.Count;
            AddParam(cmd, name, value);
            return name;
        }

        public static void AddParam(IDbCommand cmd, string name, object value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = ToDbValue(value);
            cmd.Parameters.Add(p);
        }

        /// <summary>Parameters from the properties of an (anonymous) object, named @Property.</summary>
        public static void AddAnonParams(IDbCommand cmd, object anonType)
        {
            if (anonType == null)
            {
                return;
            }
            foreach (var p in anonType.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                AddParam(cmd, "@" + p.Name, p.GetValue(anonType, null));
            }
        }

        public static object ToDbValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            // Enums go to the database as their number here, whereas OrmLite by default writes an
            // enum as its name.
            if (value is Enum)
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            if (value is char)
            {
                return value.ToString();
            }
            return value;
        }

        public static List<T> ExecList<T>(IDbConnection conn, IDbCommand cmd)
        {
            using (cmd)
            using (var reader = cmd.ExecuteReader())
            {
                return ReadList<T>(reader);
            }
        }

        /// <summary>Rows to objects: each column sets the property of its name (or alias), case-insensitive;
        /// columns without a property are skipped, a repeated column name counts once (the first).</summary>
        public static List<T> ReadList<T>(IDataReader reader)
        {
            var def = ModelDefinition<T>.Definition;
            var byName = new Dictionary<string, FieldDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in def.FieldDefinitions)
            {
                byName[f.Name] = f;
            }
            foreach (var f in def.FieldDefinitions)
            {
                byName[f.FieldName] = f;
            }
            var columns = new List<KeyValuePair<int, FieldDefinition>>();
            var seen = new HashSet<FieldDefinition>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                FieldDefinition f;
                if (byName.TryGetValue(reader.GetName(i), out f) && seen.Add(f))
                {
                    columns.Add(new KeyValuePair<int, FieldDefinition>(i, f));
                }
            }
            var list = new List<T>();
            while (reader.Read())
            {
                var obj = (T)Activator.CreateInstance(typeof(T), true);
                foreach (var c in columns)
                {
                    c.Value.SetValue(obj, reader.GetValue(c.Key));
                }
                list.Add(obj);
            }
            return list;
        }

        /// <summary>A database value as the given type (DBNull to null or default, Int64 to int, text to enum...).</summary>
        public static object ConvertValue(object value, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (t.IsInstanceOfType(value))
            {
                return value;
            }
            var text = value as string;
            if (t.IsEnum)
            {
                return text != null ? Enum.Parse(t, text.Trim(), true) : Enum.ToObject(t, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (t == typeof(Guid))
            {
                return text != null ? Guid.Parse(text) : new Guid((byte[])value);
            }
            if (t == typeof(bool) && text != null)
            {
                int n;
                return int.TryParse(text, out n) ? n != 0 : bool.Parse(text);
            }
            if (t == typeof(TimeSpan))
            {
                return text != null ? TimeSpan.Parse(text, CultureInfo.InvariantCulture) : TimeSpan.FromTicks(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (t == typeof(DateTimeOffset))
            {
                return new DateTimeOffset(Convert.ToDateTime(value, CultureInfo.InvariantCulture));
            }
            if (t == typeof(string) && value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }
}
