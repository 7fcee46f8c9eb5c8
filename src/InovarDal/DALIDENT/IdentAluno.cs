/*
 * A SubSonic ActiveRecord for the pupil identity table. BuildSchema runs once, through the static
 * schema field, and describes I_IdentAluno column by column before handing the table to
 * AddColunasMenu in IdentAluno.Menu.cs. Every instance and the static Schema property share that
 * one table object. Typed properties read and write row values by the names in Columns, and
 * IdentAlunoCollection is the list type over the same record.
 */
using System;
using System.Data;
using SubSonic;

namespace InovarDal.DALIDENT
{
    /// <summary>A pupil's identity (table I_IdentAluno of the identity database), SubSonic generated class.</summary>
    public partial class IdentAluno : ActiveRecord<IdentAluno>
    {
        /// <summary>
        /// Set once for the type on first use. It is the only static field with an initializer in
        /// this class, so BuildSchema, menu columns included, has finished before any instance or
        /// query can reach the schema.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        /// <summary>
        /// Leaves the record empty. DB.Update&lt;T&gt; relies on this constructor, creating a
        /// throwaway instance only to reach GetSchema.
        /// </summary>
        public IdentAluno() { }
        /// <summary>
        /// Loads the row whose key equals keyID straight from the constructor, so this overload
        /// queries the database.
        /// </summary>
        public IdentAluno(object keyID) { LoadByKey(keyID); }
        public static TableSchema.Table Schema { get { return schema; } }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            // I_IdentAluno is the table name, and "Ident" is the provider name the record queries
            // through.
            TableSchema.Table table = new TableSchema.Table("I_IdentAluno", "Ident");
            // Only this column passes the two extra true flags; the lookup keys in Misi.cs pass
            // true, false instead.
            table.AddColumn(Columns.Pk_IdentAluno, DbType.Int32, true, true);
            table.AddColumn(Columns.NumeroProcesso, DbType.Int32);
            table.AddColumn(Columns.Nome, DbType.String);
            table.AddColumn(Columns.NFiscal, DbType.Int32);
            // AnsiString columns hold non-Unicode text, while Nome and Residencia use the Unicode
            // String type.
            table.AddColumn(Columns.Sexo, DbType.AnsiString);
            table.AddColumn(Columns.Nascimento, DbType.DateTime);
            table.AddColumn(Columns.Residencia, DbType.String);
            table.AddColumn(Columns.Id_Codigo_Postal, DbType.Int32);
            table.AddColumn(Columns.Id_Freguesia_Residencia, DbType.Int32);
            table.AddColumn(Columns.Email, DbType.AnsiString);
            table.AddColumn(Columns.EmailInstitucional, DbType.AnsiString);
            table.AddColumn(Columns.Telemovel, DbType.AnsiString);
            table.AddColumn(Columns.TELEFONE1, DbType.AnsiString);
            table.AddColumn(Columns.Id_TipoDocIdent, DbType.Int32);
            table.AddColumn(Columns.OutroDocIdent, DbType.AnsiString);
            table.AddColumn(Columns.ValidadeDocIdent, DbType.DateTime);
            table.AddColumn(Columns.Data_Bi, DbType.DateTime);
            table.AddColumn(Columns.MyBrivozaID, DbType.AnsiString);
            // ModifiedBy and ModifiedOn are in the schema but have no typed property in this
            // class, so they are reached by column name.
            table.AddColumn(Columns.ModifiedBy, DbType.AnsiString);
            table.AddColumn(Columns.ModifiedOn, DbType.DateTime);
            // Appends the columns from IdentAluno.Menu.cs after ModifiedOn, so they close the
            // schema.
            AddColunasMenu(table);
            return table;
        }
        /// <summary>
        /// Properties go through GetColumnValue&lt;T&gt; and SetColumnValue with the Columns names,
        /// and each C# type matches the DbType declared in BuildSchema.
        /// </summary>
        public int Pk_IdentAluno { get { return GetColumnValue<int>(Columns.Pk_IdentAluno); } set { SetColumnValue(Columns.Pk_IdentAluno, value); } }
        public int NumeroProcesso { get { return GetColumnValue<int>(Columns.NumeroProcesso); } set { SetColumnValue(Columns.NumeroProcesso, value); } }
        public string Nome { get { return GetColumnValue<string>(Columns.Nome); } set { SetColumnValue(Columns.Nome, value); } }
        public int NFiscal { get { return GetColumnValue<int>(Columns.NFiscal); } set { SetColumnValue(Columns.NFiscal, value); } }
        public string Sexo { get { return GetColumnValue<string>(Columns.Sexo); } set { SetColumnValue(Columns.Sexo, value); } }
        public DateTime Nascimento { get { return GetColumnValue<DateTime>(Columns.Nascimento); } set { SetColumnValue(Columns.Nascimento, value); } }
        public string Residencia { get { return GetColumnValue<string>(Columns.Residencia); } set { SetColumnValue(Columns.Residencia, value); } }
        public int Id_Codigo_Postal { get { return GetColumnValue<int>(Columns.Id_Codigo_Postal); } set { SetColumnValue(Columns.Id_Codigo_Postal, value); } }
        public int Id_Freguesia_Residencia { get { return GetColumnValue<int>(Columns.Id_Freguesia_Residencia); } set { SetColumnValue(Columns.Id_Freguesia_Residencia, value); } }
        public string Email { get { return GetColumnValue<string>(Columns.Email); } set { SetColumnValue(Columns.Email, value); } }
        public string EmailInstitucional { get { return GetColumnValue<string>(Columns.EmailInstitucional); } set { SetColumnValue(Columns.EmailInstitucional, value); } }
        public string Telemovel { get { return GetColumnValue<string>(Columns.Telemovel); } set { SetColumnValue(Columns.Telemovel, value); } }
        public string TELEFONE1 { get { return GetColumnValue<string>(Columns.TELEFONE1); } set { SetColumnValue(Columns.TELEFONE1, value); } }
        public int Id_TipoDocIdent { get { return GetColumnValue<int>(Columns.Id_TipoDocIdent); } set { SetColumnValue(Columns.Id_TipoDocIdent, value); } }
        public string OutroDocIdent { get { return GetColumnValue<string>(Columns.OutroDocIdent); } set { SetColumnValue(Columns.OutroDocIdent, value); } }
        public DateTime ValidadeDocIdent { get { return GetColumnValue<DateTime>(Columns.ValidadeDocIdent); } set { SetColumnValue(Columns.ValidadeDocIdent, value); } }
        /// <summary>
        /// Reads the same column as a nullable value so an empty validity date can be told apart,
        /// which the DateTime ValidadeDocIdent property cannot express. It has no setter.
        /// </summary>
        public bool ValidadeDocIdentHasValue { get { return GetColumnValue<DateTime?>(Columns.ValidadeDocIdent).HasValue; } }
        public DateTime Data_Bi { get { return GetColumnValue<DateTime>(Columns.Data_Bi); } set { SetColumnValue(Columns.Data_Bi, value); } }
        public string MyBrivozaID { get { return GetColumnValue<string>(Columns.MyBrivozaID); } set { SetColumnValue(Columns.MyBrivozaID, value); } }
        public partial struct Columns
        {
            /// <summary>
            /// Column names keep the database's own spelling and case; for example, Nome is "NOME"
            /// and Sexo is "SEXO". These strings, not the property names, are what the schema uses.
            /// </summary>
            public const string Pk_IdentAluno = "PK_IdentAluno";
            public const string NumeroProcesso = "NumeroProcesso";
            public const string Nome = "NOME";
            public const string NFiscal = "NFiscal";
            public const string Sexo = "SEXO";
            public const string Nascimento = "NASCIMENTO";
            public const string Residencia = "RESIDENCIA";
            public const string Id_Codigo_Postal = "ID_Codigo_Postal";
            public const string Id_Freguesia_Residencia = "Id_Freguesia_Residencia";
            public const string Email = "EMAIL";
            public const string EmailInstitucional = "EmailInstitucional";
            public const string Telemovel = "Telemovel";
            public const string TELEFONE1 = "TELEFONE1";
            public const string Id_TipoDocIdent = "Id_TipoDocIdent";
            public const string OutroDocIdent = "OutroDocIdent";
            public const string ValidadeDocIdent = "ValidadeDocIdent";
            public const string Data_Bi = "Data_Bi";
            public const string MyBrivozaID = "MyBrivozaID";
            public const string ModifiedBy = "ModifiedBy";
            public const string ModifiedOn = "ModifiedOn";
        }
    }
    public partial class IdentAlunoCollection : ActiveList<IdentAluno, IdentAlunoCollection> { }
}
