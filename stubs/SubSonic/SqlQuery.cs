// Stand-in for SubSonic 2.x: the query builder (Select, Update, Where/And constraints) generating parameterised SQL Server SQL, run through ADO.NET.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace SubSonic
{
    /// <summary>
    /// This stub has only three comparisons, whereas SubSonic 2.x's Comparison also has others such
    /// as Like, NotIn and GreaterThan, so constraints built here can only test equality, inequality
    /// and membership with IN.
    /// </summary>
    public enum Comparison
    {
        Equals,
        NotEquals,
        In
    }

    /// <summary>What Select and Update share: the tables named, the WHERE constraints, the parameters, the Execute methods.</summary>
    public abstract class SqlQuery
    {
        internal readonly List<TableSchema.Table> Tables = new List<TableSchema.Table>();
        internal readonly List<object> Parameters = new List<object>();
        private readonly StringBuilder constraints = new StringBuilder();

        public Constraint Where(string columnName)
        {
            return new Constraint(this, columnName);
        }

        public Constraint And(string columnName)
        {
            return new Constraint(this, columnName);
        }

        public abstract string BuildSqlStatement();

        public int Execute()
        {
            using (DbConnection connection = Open())
            using (DbCommand command = DataService.Command(connection, BuildSqlStatement(), Parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public DataSet ExecuteDataSet()
        {
            using (DbConnection connection = Open())
            using (DbCommand command = DataService.Command(connection, BuildSqlStatement(), Parameters))
            using (DbDataReader reader = command.ExecuteReader())
            {
                DataSet dataSet = new DataSet();
                DataTable table = new DataTable();
                table.Load(reader);
                dataSet.Tables.Add(table);
                return dataSet;
            }
        }

        public TResult ExecuteScalar<TResult>()
        {
            using (DbConnection connection = Open())
            using (DbCommand command = DataService.Command(connection, BuildSqlStatement(), Parameters))
            {
                return DataService.ChangeType<TResult>(command.ExecuteScalar());
            }
        }

        public TList ExecuteAsCollection<TList>() where TList : IAbstractList, new()
        {
            TList list = new TList();
            list.Load(ExecuteDataSet().Tables[0]);
            return list;
        }

        internal SqlQuery AddConstraint(string columnName, Comparison comparison, object value)
        {
            TableSchema.TableColumn column = FindColumn(columnName);
            string left = column != null ? column.QualifiedName : columnName;
            constraints.Append(constraints.Length == 0 ? " WHERE " : " AND ").Append(left);
            if (comparison == Comparison.In)
            {
                List<string> names = new List<string>();
                foreach (object item in (IEnumerable)value)
                {
                    names.Add(AddParameter(DataService.ToDbValue(item, column)));
                }
                constraints.Append(" IN (").Append(names.Count == 0 ? "NULL" : string.Join(", ", names)).Append(")");
            }
            else if (value == null || value is DBNull)
            {
                constraints.Append(comparison == Comparison.Equals ? " IS NULL" : " IS NOT NULL");
            }
            else
            {
                constraints.Append(comparison == Comparison.Equals ? " = " : " <> ").Append(AddParameter(DataService.ToDbValue(value, column)));
            }
            return this;
        }

        internal string AddParameter(object value)
        {
            Parameters.Add(value);
            return "@p" + (Parameters.Count - 1);
        }

        internal string WhereClause
        {
            get { return constraints.ToString(); }
        }

        /// <summary>The column of that name in one of the tables named (FROM, JOINs), or null.</summary>
        internal TableSchema.TableColumn FindColumn(string columnName)
        {
            foreach (TableSchema.Table table in Tables)
            {
                TableSchema.TableColumn column = table.GetColumn(columnName);
                if (column != null)
                {
                    return column;
                }
            }
            return null;
        }

        private DbConnection Open()
        {
            if (Tables.Count == 0)
            {
                throw new InvalidOperationException("The query names no table.");
            }
            return DataService.Open(Tables[0].ProviderName);
        }
    }

    public class Constraint
    {
        private readonly SqlQuery query;
        private readonly string columnName;

        internal Constraint(SqlQuery query, string columnName)
        {
            this.query = query;
            this.columnName = columnName;
        }

        public SqlQuery IsEqualTo(object value)
        {
            return query.AddConstraint(columnName, Comparison.Equals, value);
        }

        public SqlQuery IsNotEqualTo(object value)
        {
            return query.AddConstraint(columnName, Comparison.NotEquals, value);
        }

        public SqlQuery In(IEnumerable values)
        {
            return query.AddConstraint(columnName, Comparison.In, values);
        }
    }

    /// <summary>SELECT columns (names of the tables' columns are qualified; other text is taken as written; none: *) FROM a table, INNER JOINs, WHERE.</summary>
    public class Select : SqlQuery
    {
        private readonly string[] columns;
        private readonly StringBuilder joins = new StringBuilder();

        public Select(params string[] columns)
        {
            this.columns = columns ?? new string[0];
        }

        public Select From(TableSchema.Table table)
        {
            Tables.Insert(0, table);
            return this;
        }

        /// <summary>INNER JOIN the table of <paramref name="fromColumn"/> ON fromColumn = toColumn.</summary>
        public Select InnerJoin(TableSchema.TableColumn fromColumn, TableSchema.TableColumn toColumn)
        {
            Tables.Add(fromColumn.Table);
            joins.Append(" INNER JOIN ").Append(fromColumn.Table.QualifiedName)
                .Append(" ON ").Append(fromColumn.QualifiedName).Append(" = ").Append(toColumn.QualifiedName);
            return this;
        }

        public override string BuildSqlStatement()
        {
            List<string> list = new List<string>();
            foreach (string column in columns)
            {
                TableSchema.TableColumn found = FindColumn(column);
                list.Add(found != null ? found.QualifiedName : column);
            }
            return "SELECT " + (list.Count == 0 ? "*" : string.Join(", ", list)) + " FROM " + Tables[0].QualifiedName + joins + WhereClause;
        }
    }

    /// <summary>UPDATE a table SET columns = values WHERE ...</summary>
    public class Update : SqlQuery
    {
        private readonly List<string> settings = new List<string>();

        public Update(TableSchema.Table table)
        {
            Tables.Add(table);
        }

        public Setting Set(string columnName)
        {
            return new Setting(this, columnName);
        }

        internal Update AddSetting(string columnName, object value)
        {
            TableSchema.TableColumn column = Tables[0].GetColumn(columnName);
            settings.Add("[" + (column != null ? column.ColumnName : columnName) + "] = " + AddParameter(DataService.ToDbValue(value, column)));
            return this;
        }

        public override string BuildSqlStatement()
        {
            return "UPDATE " + Tables[0].QualifiedName + " SET " + string.Join(", ", settings) + WhereClause;
        }
    }

    public class Setting
    {
        private readonly Update query;
        private readonly string columnName;

        internal Setting(Update query, string columnName)
        {
            this.query = query;
            this.columnName = columnName;
        }

        public Update EqualTo(object value)
        {
            return query.AddSetting(columnName, value);
        }
    }
}
