// Part of the SQL Server stand-in: the results of a command, read in full from SQLite and typed as SQL Server types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Servers.SqlServer
{
    public sealed class SqlServerDataReader : DbDataReader
    {
        private sealed class Result
        {
            public string[] Names;
            public Type[] Types;
            public string[] DeclaredTypes;
            public List<object[]> Rows = new List<object[]>();
        }

        private static readonly HashSet<string> ValueTypeNames = new HashSet<string>(StringComparer.Ordinal) { "INTEGER", "REAL", "TEXT", "BLOB" };

        private readonly List<Result> results = new List<Result>();
        private readonly int recordsAffected;
        private int resultIndex;
        private int rowIndex = -1;
        private bool closed;

        /// <summary>
        /// All result sets are read into memory when the reader is built, while SqlDataReader
        /// streams rows from the server as Read is called; RecordsAffected is therefore known at
        /// once.
        /// </summary>
        internal SqlServerDataReader(SqliteCommand command)
        {
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        results.Add(ReadResult(reader));
                    }
                }
                while (reader.NextResult());
                recordsAffected = reader.RecordsAffected;
            }
        }

        private static Result ReadResult(SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            Result result = new Result { Names = new string[count], Types = new Type[count], DeclaredTypes = new string[count] };
            string[] firstNames = new string[count];
            for (int i = 0; i < count; i++)
            {
                result.Names[i] = reader.GetName(i);
                firstNames[i] = TypeName(reader, i);
                result.DeclaredTypes[i] = firstNames[i] != null && !ValueTypeNames.Contains(firstNames[i]) ? firstNames[i] : null;
            }
            while (reader.Read())
            {
                object[] row = new object[count];
                for (int i = 0; i < count; i++)
                {
                    row[i] = reader.GetValue(i);
                    if (result.DeclaredTypes[i] == null)
                    {
                        string typeName = TypeName(reader, i);
                        result.DeclaredTypes[i] = typeName != null && !ValueTypeNames.Contains(typeName) ? typeName : null;
                    }
                }
                result.Rows.Add(row);
            }
            for (int i = 0; i < count; i++)
            {
                int column = i;
                // An INTEGER column (the identity columns) cannot be told from an integer expression: typed by its values,
                // or when there are none by that name.
                result.Types[i] = SqlValues.TypeOfDeclared(result.DeclaredTypes[i])
                    ?? (result.Rows.Count == 0 && firstNames[i] == "INTEGER" ? typeof(int) : null)
                    ?? SqlValues.TypeOfValues(result.Rows.Select(r => r[column]));
                foreach (object[] row in result.Rows)
                {
                    row[i] = SqlValues.ToType(row[i], result.Types[i]);
                }
            }
            return result;
        }

        // The declared type of a result column that comes straight from a table column, else the type of its current value.
        private static string TypeName(SqliteDataReader reader, int ordinal)
        {
            try
            {
                return reader.GetDataTypeName(ordinal);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private Result Current
        {
            get { return resultIndex < results.Count ? results[resultIndex] : null; }
        }

        private object[] Row
        {
            get
            {
                Result current = Current;
                if (current == null || rowIndex < 0 || rowIndex >= current.Rows.Count)
                {
                    throw new InvalidOperationException("No data exists for the row/column.");
                }
                return current.Rows[rowIndex];
            }
        }

        public override int Depth
        {
            get { return 0; }
        }

        public override int FieldCount
        {
            get { return Current == null ? 0 : Current.Names.Length; }
        }

        public override bool HasRows
        {
            get { return Current != null && Current.Rows.Count > 0; }
        }

        public override bool IsClosed
        {
            get { return closed; }
        }

        public override int RecordsAffected
        {
            get { return recordsAffected; }
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override bool Read()
        {
            Result current = Current;
            if (current == null || rowIndex + 1 >= current.Rows.Count)
            {
                rowIndex = current == null ? -1 : current.Rows.Count;
                return false;
            }
            rowIndex++;
            return true;
        }

        public override bool NextResult()
        {
            if (resultIndex >= results.Count)
            {
                return false;
            }
            resultIndex++;
            rowIndex = -1;
            return resultIndex < results.Count;
        }

        /// <summary>
        /// Only sets a flag: rows stay readable after Close, where SqlDataReader throws on any read
        /// once closed.
        /// </summary>
        public override void Close()
        {
            closed = true;
        }

        public override string GetName(int ordinal)
        {
            return Current.Names[ordinal];
        }

        public override int GetOrdinal(string name)
        {
            string[] names = Current.Names;
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        public override Type GetFieldType(int ordinal)
        {
            return Current.Types[ordinal];
        }

        public override string GetDataTypeName(int ordinal)
        {
            return Current.DeclaredTypes[ordinal] ?? Current.Types[ordinal].Name;
        }

        public override object GetValue(int ordinal)
        {
            return Row[ordinal];
        }

        public override int GetValues(object[] values)
        {
            object[] row = Row;
            int count = Math.Min(values.Length, row.Length);
            Array.Copy(row, values, count);
            return count;
        }

        public override bool IsDBNull(int ordinal)
        {
            return Row[ordinal] is DBNull;
        }

        /// <summary>
        /// These typed getters go through Convert, so GetInt32 on a stored long works here, while
        /// SqlDataReader throws InvalidCastException when the column's type differs.
        /// </summary>
        public override bool GetBoolean(int ordinal)
        {
            return Convert.ToBoolean(GetValue(ordinal));
        }

        public override byte GetByte(int ordinal)
        {
            return Convert.ToByte(GetValue(ordinal));
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            byte[] data = (byte[])GetValue(ordinal);
            if (buffer == null)
            {
                return data.Length;
            }
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override char GetChar(int ordinal)
        {
            return GetString(ordinal)[0];
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string data = GetString(ordinal);
            if (buffer == null)
            {
                return data.Length;
            }
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            data.CopyTo((int)dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return Convert.ToDateTime(GetValue(ordinal));
        }

        public override decimal GetDecimal(int ordinal)
        {
            return Convert.ToDecimal(GetValue(ordinal));
        }

        public override double GetDouble(int ordinal)
        {
            return Convert.ToDouble(GetValue(ordinal));
        }

        public override float GetFloat(int ordinal)
        {
            return Convert.ToSingle(GetValue(ordinal));
        }

        public override Guid GetGuid(int ordinal)
        {
            object value = GetValue(ordinal);
            return value is Guid guid ? guid : Guid.Parse(Convert.ToString(value));
        }

        public override short GetInt16(int ordinal)
        {
            return Convert.ToInt16(GetValue(ordinal));
        }

        public override int GetInt32(int ordinal)
        {
            return Convert.ToInt32(GetValue(ordinal));
        }

        public override long GetInt64(int ordinal)
        {
            return Convert.ToInt64(GetValue(ordinal));
        }

        public override string GetString(int ordinal)
        {
            return Convert.ToString(GetValue(ordinal));
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this, false);
        }

        public override DataTable GetSchemaTable()
        {
            Result current = Current;
            if (current == null)
            {
                return null;
            }
            DataTable schema = new DataTable("SchemaTable");
            schema.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
            schema.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
            schema.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(short));
            schema.Columns.Add(SchemaTableColumn.NumericScale, typeof(short));
            schema.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            schema.Columns.Add(SchemaTableColumn.ProviderType, typeof(int));
            schema.Columns.Add(SchemaTableColumn.IsLong, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsReadOnly, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsRowVersion, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.BaseSchemaName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));
            schema.Columns.Add("DataTypeName", typeof(string));
            for (int i = 0; i < current.Names.Length; i++)
            {
                // Size is always -1, precision and scale are null, and the key, unique, read-only
                // and identity flags are always false, where SqlDataReader reports these from the
                // server's metadata.
                schema.Rows.Add(current.Names[i], i, -1, DBNull.Value, DBNull.Value, current.Types[i], 0, false, true, false, false,
                    false, false, false, DBNull.Value, DBNull.Value, current.Names[i], GetDataTypeName(i));
            }
            return schema;
        }
    }
}
