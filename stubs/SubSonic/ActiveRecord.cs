// Stand-in for SubSonic 2.x: the base of generated DAL classes (ActiveRecord<T>: load by key or column, Save) and of their collections (ActiveList).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace SubSonic
{
    /// <summary>A row of the generated class's table, its values kept by column name.</summary>
    public abstract class ActiveRecord<T> where T : ActiveRecord<T>, new()
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> dirtyColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        protected ActiveRecord()
        {
            IsNew = true;
        }

        /// <summary>True until the row is loaded from or saved to the database.</summary>
        public bool IsNew { get; private set; }

        public bool IsLoaded { get; private set; }

        public bool IsDirty
        {
            get { return dirtyColumns.Count > 0; }
        }

        /// <summary>The generated class's table (its static Schema).</summary>
        public abstract TableSchema.Table GetSchema();

        protected void LoadByKey(object keyValue)
        {
            LoadByParam(GetSchema().PrimaryKey.ColumnName, keyValue);
        }

        /// <summary>Loads the first row whose column has that value; none: the record stays new.</summary>
        protected void LoadByParam(string columnName, object value)
        {
            DataTable table = new Select().From(GetSchema()).Where(columnName).IsEqualTo(value).ExecuteDataSet().Tables[0];
            if (table.Rows.Count > 0)
            {
                Load(table.Rows[0]);
            }
        }

        public void Load(DataRow row)
        {
            values.Clear();
            foreach (TableSchema.TableColumn column in GetSchema().Columns)
            {
                if (row.Table.Columns.Contains(column.ColumnName))
                {
                    object value = row[column.ColumnName];
                    values[column.ColumnName] = value is DBNull ? null : value;
                }
            }
            dirtyColumns.Clear();
            IsNew = false;
            IsLoaded = true;
        }

        public TValue GetColumnValue<TValue>(string columnName)
        {
            object value;
            return values.TryGetValue(columnName, out value) ? DataService.ChangeType<TValue>(value) : default(TValue);
        }

        public void SetColumnValue(string columnName, object value)
        {
            TableSchema.TableColumn column = GetSchema().GetColumn(columnName);
            string name = column != null ? column.ColumnName : columnName;
            object old;
            if (!values.TryGetValue(name, out old) || !Equals(old, value))
            {
                values[name] = value;
                dirtyColumns.Add(name);
            }
        }

        /// <summary>INSERT (new: the identity key is read back) or UPDATE of the changed columns; CreatedBy/CreatedOn and
        /// ModifiedBy/ModifiedOn are filled where the table has them.</summary>
        public void Save(string userName)
        {
            TableSchema.Table schema = GetSchema();
            TableSchema.TableColumn key = schema.PrimaryKey;
            DateTime now = DateTime.Now;
            List<object> parameters = new List<object>();
            StringBuilder sql = new StringBuilder();
            if (IsNew)
            {
                SetAudit("CreatedBy", userName);
                SetAudit("CreatedOn", now);
                SetAudit("ModifiedBy", userName);
                SetAudit("ModifiedOn", now);
                List<string> names = new List<string>();
                List<string> placeholders = new List<string>();
                foreach (TableSchema.TableColumn column in schema.Columns)
                {
                    if (!column.AutoIncrement && values.ContainsKey(column.ColumnName))
                    {
                        names.Add("[" + column.ColumnName + "]");
                        placeholders.Add("@p" + parameters.Count);
                        parameters.Add(DataService.ToDbValue(values[column.ColumnName], column));
                    }
                }
                // This stub always writes SQL Server syntax (bracketed column names, INSERT ...
                // DEFAULT VALUES and SELECT SCOPE_IDENTITY() for the identity key), whatever
                // schema.ProviderName names. SubSonic 2 builds the statement through the SQL
                // generator of the table's data provider, so it also supports databases with other
                // syntax.
                sql.Append("INSERT INTO ").Append(schema.QualifiedName)
                    .Append(names.Count == 0 ? " DEFAULT VALUES" : " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", placeholders) + ")");
                if (key != null && key.AutoIncrement)
                {
                    sql.Append("; SELECT SCOPE_IDENTITY()");
                }
            }
            else if (IsDirty)
            {
                SetAudit("ModifiedBy", userName);
                SetAudit("ModifiedOn", now);
                List<string> settings = new List<string>();
                foreach (TableSchema.TableColumn column in schema.Columns)
                {
                    if (dirtyColumns.Contains(column.ColumnName) && !column.IsPrimaryKey)
                    {
                        settings.Add("[" + column.ColumnName + "] = @p" + parameters.Count);
                        parameters.Add(DataService.ToDbValue(values[column.ColumnName], column));
                    }
                }
                sql.Append("UPDATE ").Append(schema.QualifiedName).Append(" SET ").Append(string.Join(", ", settings))
                    .Append(" WHERE ").Append(key.QualifiedName).Append(" = @p" + parameters.Count);
                parameters.Add(GetColumnValue<object>(key.ColumnName));
            }
            else
            {
                return;
            }
            using (DbConnection connection = DataService.Open(schema.ProviderName))
            using (DbCommand command = DataService.Command(connection, sql.ToString(), parameters))
            {
                if (IsNew && key != null && key.AutoIncrement)
                {
                    values[key.ColumnName] = DataService.ToDbValue(command.ExecuteScalar(), key);
                }
                else
                {
                    command.ExecuteNonQuery();
                }
            }
            dirtyColumns.Clear();
            IsNew = false;
        }

        private void SetAudit(string columnName, object value)
        {
            if (GetSchema().GetColumn(columnName) != null)
            {
                SetColumnValue(columnName, value);
            }
        }
    }

    /// <summary>What ExecuteAsCollection fills: a collection of generated records.</summary>
    public interface IAbstractList
    {
        void Load(DataTable dataTable);
    }

    /// <summary>The base of a generated collection (<c>class EscolaCollection : ActiveList&lt;Escola, EscolaCollection&gt;</c>).</summary>
    public abstract class ActiveList<T, TList> : List<T>, IAbstractList
        where T : ActiveRecord<T>, new()
        where TList : ActiveList<T, TList>, new()
    {
        private readonly Select query = new Select();

        protected ActiveList()
        {
            query.From(new T().GetSchema());
        }

        public TList Where(string columnName, Comparison comparison, object value)
        {
            query.AddConstraint(columnName, comparison, value);
            return (TList)this;
        }

        /// <summary>Loads the rows that meet the Where constraints (all rows if none).</summary>
        public TList Load()
        {
            Load(query.ExecuteDataSet().Tables[0]);
            return (TList)this;
        }

        public void Load(DataTable dataTable)
        {
            foreach (DataRow row in dataTable.Rows)
            {
                T item = new T();
                item.Load(row);
                Add(item);
            }
        }

        public List<T> GetList()
        {
            return new List<T>(this);
        }
    }
}
