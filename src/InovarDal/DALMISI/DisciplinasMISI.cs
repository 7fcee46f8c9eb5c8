/*
 * Maps one row of a three-column table to a SubSonic ActiveRecord whose typed properties read and
 * write the row's values by the column names held in Columns. The schema is built once per type
 * and handed to SubSonic through GetSchema.
 */
using System.Data;
using SubSonic;

namespace InovarDal.DALMISI
{
    /// <summary>The MISI subject catalogue (table DisciplinasMISI of the MISI lookups), SubSonic generated class.</summary>
    public partial class DisciplinasMISI : ActiveRecord<DisciplinasMISI>
    {
        /// <summary>
        /// Static and readonly, so BuildSchema runs once and every instance returns the same schema
        /// object.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public DisciplinasMISI() { }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("DisciplinasMISI", "DB_MISI");
            table.AddColumn(Columns.Pk_DisciplinaMISI, DbType.Int32, true, false);
            // DbType.AnsiString sends Codigo as non-Unicode text, while Disciplina below uses
            // DbType.String, which is Unicode.
            table.AddColumn(Columns.Codigo, DbType.AnsiString);
            table.AddColumn(Columns.Disciplina, DbType.String);
            return table;
        }
        public int Pk_DisciplinaMISI { get { return GetColumnValue<int>(Columns.Pk_DisciplinaMISI); } set { SetColumnValue(Columns.Pk_DisciplinaMISI, value); } }
        public string Codigo { get { return GetColumnValue<string>(Columns.Codigo); } set { SetColumnValue(Columns.Codigo, value); } }
        public string Disciplina { get { return GetColumnValue<string>(Columns.Disciplina); } set { SetColumnValue(Columns.Disciplina, value); } }
        public struct Columns
        {
            /// <summary>
            /// These values are the real column names: the property Pk_DisciplinaMISI reads and
            /// writes the column PK_DisciplinaMISI, with an upper-case K.
            /// </summary>
            public const string Pk_DisciplinaMISI = "PK_DisciplinaMISI";
            public const string Codigo = "Codigo";
            public const string Disciplina = "Disciplina";
        }
    }
    public partial class DisciplinasMISICollection : ActiveList<DisciplinasMISI, DisciplinasMISICollection> { }
}
