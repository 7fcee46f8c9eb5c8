// Stand-in for SubSonic 2.x: the schema of a generated DAL class (TableSchema.Table, TableSchema.TableColumn).
using System;
using System.Collections.Generic;
using System.Data;

namespace SubSonic
{
    public static class TableSchema
    {
        /// <summary>A table: its name, the &lt;connectionStrings&gt; entry it lives in, its columns.</summary>
        public class Table
        {
            public Table(string tableName, string providerName)
            {
                Name = tableName;
                ProviderName = providerName;
                Columns = new List<TableColumn>();
            }

            public string Name { get; private set; }

            /// <summary>The name of the &lt;connectionStrings&gt; entry the table is opened through.</summary>
            public string ProviderName { get; private set; }

            public List<TableColumn> Columns { get; private set; }

            public string QualifiedName
            {
                get { return "[" + Name + "]"; }
            }

            public TableColumn PrimaryKey
            {
                get { return Columns.Find(c => c.IsPrimaryKey); }
            }

            public TableColumn GetColumn(string columnName)
            {
                return Columns.Find(c => string.Equals(c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
            }

            public TableColumn AddColumn(string columnName, DbType dataType, bool isPrimaryKey = false, bool autoIncrement = false)
            {
                TableColumn column = new TableColumn(this)
                {
                    ColumnName = columnName,
                    DataType = dataType,
                    IsPrimaryKey = isPrimaryKey,
                    AutoIncrement = autoIncrement
                };
                Columns.Add(column);
                return column;
            }
        }

        public class TableColumn
        {
            public TableColumn(Table table)
            {
                Table = table;
            }

            public Table Table { get; private set; }

            public string ColumnName { get; set; }

            public DbType DataType { get; set; }

            public bool IsPrimaryKey { get; set; }

            /// <summary>An IDENTITY column: left out of INSERT, read back after it.</summary>
            public bool AutoIncrement { get; set; }

            /// <summary><c>[Table].[Column]</c>.</summary>
            public string QualifiedName
            {
                get { return Table.QualifiedName + ".[" + ColumnName + "]"; }
            }
        }
    }
}
