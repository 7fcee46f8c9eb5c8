// The SubSonic classes (generated DAL) of the regular school database.
using System;
using System.Data;
using SubSonic;

namespace InovarDal.DALENSINOBASICO
{
    public partial class ExportacaoIGEFE : ActiveRecord<ExportacaoIGEFE>
    {
        /// <summary>
        /// Built once, when the class is first used, and shared by every instance through GetSchema
        /// and the static Schema property. The field is assigned only after BuildSchema returns, so
        /// nothing BuildSchema calls can read it.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        /// <summary>
        /// DB.Update&lt;T&gt;() needs a public parameterless constructor and creates a throwaway
        /// instance with it just to call GetSchema. Keeping this constructor empty means that call
        /// loads no row.
        /// </summary>
        public ExportacaoIGEFE() { }
        /// <summary>
        /// Fills the record from the row whose PK_ExportacaoIGEFE equals keyID, using the key
        /// column marked in BuildSchema.
        /// </summary>
        public ExportacaoIGEFE(object keyID) { LoadByKey(keyID); }
        /// <summary>
        /// Gives the table description without creating a record; it is the same object GetSchema
        /// returns.
        /// </summary>
        public static TableSchema.Table Schema { get { return schema; } }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            // The first argument is the database table name and must match it exactly. Every table
            // in this file passes "Regular" as the second argument.
            TableSchema.Table table = new TableSchema.Table("D_ExportacaoIGEFE", "Regular");
            // Only the key column gets the two extra flags. Here both are true, as for every key
            // in this file except PK_Configuracao, whose second flag is false.
            table.AddColumn(Columns.Pk_ExportacaoIGEFE, DbType.Int32, true, true);
            table.AddColumn(Columns.Fk_Escola, DbType.Int32);
            table.AddColumn(Columns.Ano, DbType.Int32);
            // Text columns are declared as DbType.AnsiString, which ADO.NET treats as non-Unicode
            // text.
            table.AddColumn(Columns.CodigoEscolaAgrupamento, DbType.AnsiString);
            // CreatedOn and ModifiedOn are plain DateTime columns in this schema, read through the
            // non-nullable DateTime properties below.
            table.AddColumn(Columns.CreatedOn, DbType.DateTime);
            table.AddColumn(Columns.CreatedBy, DbType.AnsiString);
            table.AddColumn(Columns.ModifiedOn, DbType.DateTime);
            table.AddColumn(Columns.ModifiedBy, DbType.AnsiString);
            return table;
        }
        /// <summary>
        /// Every property goes through the same Columns constant the schema was built with. Its
        /// getter type follows the declared DbType: Int32 to int, AnsiString to string, DateTime to
        /// DateTime.
        /// </summary>
        public int Pk_ExportacaoIGEFE { get { return GetColumnValue<int>(Columns.Pk_ExportacaoIGEFE); } set { SetColumnValue(Columns.Pk_ExportacaoIGEFE, value); } }
        public int Fk_Escola { get { return GetColumnValue<int>(Columns.Fk_Escola); } set { SetColumnValue(Columns.Fk_Escola, value); } }
        public int Ano { get { return GetColumnValue<int>(Columns.Ano); } set { SetColumnValue(Columns.Ano, value); } }
        public string CodigoEscolaAgrupamento { get { return GetColumnValue<string>(Columns.CodigoEscolaAgrupamento); } set { SetColumnValue(Columns.CodigoEscolaAgrupamento, value); } }
        public DateTime CreatedOn { get { return GetColumnValue<DateTime>(Columns.CreatedOn); } set { SetColumnValue(Columns.CreatedOn, value); } }
        public string CreatedBy { get { return GetColumnValue<string>(Columns.CreatedBy); } set { SetColumnValue(Columns.CreatedBy, value); } }
        public DateTime ModifiedOn { get { return GetColumnValue<DateTime>(Columns.ModifiedOn); } set { SetColumnValue(Columns.ModifiedOn, value); } }
        public string ModifiedBy { get { return GetColumnValue<string>(Columns.ModifiedBy); } set { SetColumnValue(Columns.ModifiedBy, value); } }
        /// <summary>
        /// The constant values are the real column names, case included, such as
        /// "PK_ExportacaoIGEFE" behind the property Pk_ExportacaoIGEFE. The schema, the properties
        /// and any query that uses them all depend on this text, so changing a value renames the
        /// column everywhere in this class at once.
        /// </summary>
        public struct Columns
        {
            public const string Pk_ExportacaoIGEFE = "PK_ExportacaoIGEFE";
            public const string Fk_Escola = "FK_Escola";
            public const string Ano = "Ano";
            public const string CodigoEscolaAgrupamento = "CodigoEscolaAgrupamento";
            public const string CreatedOn = "CreatedOn";
            public const string CreatedBy = "CreatedBy";
            public const string ModifiedOn = "ModifiedOn";
            public const string ModifiedBy = "ModifiedBy";
        }
    }

    public partial class ExportacaoIGEFELog : ActiveRecord<ExportacaoIGEFELog>
    {
        /// <summary>
        /// Unlike ExportacaoIGEFE, this class has no static Schema property. Its table description
        /// is reached only through GetSchema on an instance, as
        /// DB.Update&lt;ExportacaoIGEFELog&gt;() does.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public ExportacaoIGEFELog() { }
        /// <summary>
        /// Loads the row whose PK_ExportacaoIGEFELog equals keyID.
        /// </summary>
        public ExportacaoIGEFELog(object keyID) { LoadByKey(keyID); }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("D_ExportacaoIGEFELog", "Regular");
            table.AddColumn(Columns.Pk_ExportacaoIGEFELog, DbType.Int32, true, true);
            // FK_ExportacaoIGEFE is an ordinary Int32 column here; this schema declares no
            // relation to D_ExportacaoIGEFE, so the number is stored as given.
            table.AddColumn(Columns.Fk_ExportacaoIGEFE, DbType.Int32);
            table.AddColumn(Columns.VersaoSoftware, DbType.AnsiString);
            // EnviouFicheiro and EnvioComSucesso are declared as two independent Boolean columns.
            table.AddColumn(Columns.EnviouFicheiro, DbType.Boolean);
            table.AddColumn(Columns.EnvioComSucesso, DbType.Boolean);
            table.AddColumn(Columns.RelatorioEnvioFicheiro, DbType.AnsiString);
            table.AddColumn(Columns.NomeFicheiro, DbType.AnsiString);
            table.AddColumn(Columns.EnderecoIP, DbType.AnsiString);
            table.AddColumn(Columns.Utilizador, DbType.AnsiString);
            // RelatorioErros and Ficheiro are Binary columns, exposed below as byte[], so each one
            // is handled as a single array in memory.
            table.AddColumn(Columns.RelatorioErros, DbType.Binary);
            table.AddColumn(Columns.Ficheiro, DbType.Binary);
            table.AddColumn(Columns.CreatedOn, DbType.DateTime);
            table.AddColumn(Columns.CreatedBy, DbType.AnsiString);
            table.AddColumn(Columns.ModifiedOn, DbType.DateTime);
            table.AddColumn(Columns.ModifiedBy, DbType.AnsiString);
            return table;
        }
        public int Pk_ExportacaoIGEFELog { get { return GetColumnValue<int>(Columns.Pk_ExportacaoIGEFELog); } set { SetColumnValue(Columns.Pk_ExportacaoIGEFELog, value); } }
        public int Fk_ExportacaoIGEFE { get { return GetColumnValue<int>(Columns.Fk_ExportacaoIGEFE); } set { SetColumnValue(Columns.Fk_ExportacaoIGEFE, value); } }
        public string VersaoSoftware { get { return GetColumnValue<string>(Columns.VersaoSoftware); } set { SetColumnValue(Columns.VersaoSoftware, value); } }
        public bool EnviouFicheiro { get { return GetColumnValue<bool>(Columns.EnviouFicheiro); } set { SetColumnValue(Columns.EnviouFicheiro, value); } }
        public bool EnvioComSucesso { get { return GetColumnValue<bool>(Columns.EnvioComSucesso); } set { SetColumnValue(Columns.EnvioComSucesso, value); } }
        public string RelatorioEnvioFicheiro { get { return GetColumnValue<string>(Columns.RelatorioEnvioFicheiro); } set { SetColumnValue(Columns.RelatorioEnvioFicheiro, value); } }
        public string NomeFicheiro { get { return GetColumnValue<string>(Columns.NomeFicheiro); } set { SetColumnValue(Columns.NomeFicheiro, value); } }
        public string EnderecoIP { get { return GetColumnValue<string>(Columns.EnderecoIP); } set { SetColumnValue(Columns.EnderecoIP, value); } }
        public string Utilizador { get { return GetColumnValue<string>(Columns.Utilizador); } set { SetColumnValue(Columns.Utilizador, value); } }
        public byte[] RelatorioErros { get { return GetColumnValue<byte[]>(Columns.RelatorioErros); } set { SetColumnValue(Columns.RelatorioErros, value); } }
        public byte[] Ficheiro { get { return GetColumnValue<byte[]>(Columns.Ficheiro); } set { SetColumnValue(Columns.Ficheiro, value); } }
        public DateTime CreatedOn { get { return GetColumnValue<DateTime>(Columns.CreatedOn); } set { SetColumnValue(Columns.CreatedOn, value); } }
        public string CreatedBy { get { return GetColumnValue<string>(Columns.CreatedBy); } set { SetColumnValue(Columns.CreatedBy, value); } }
        public DateTime ModifiedOn { get { return GetColumnValue<DateTime>(Columns.ModifiedOn); } set { SetColumnValue(Columns.ModifiedOn, value); } }
        public string ModifiedBy { get { return GetColumnValue<string>(Columns.ModifiedBy); } set { SetColumnValue(Columns.ModifiedBy, value); } }
        /// <summary>
        /// Column names for the log table. PK_ and FK_ are upper case in the database, unlike the
        /// Pk_ and Fk_ of the property names.
        /// </summary>
        public struct Columns
        {
            public const string Pk_ExportacaoIGEFELog = "PK_ExportacaoIGEFELog";
            public const string Fk_ExportacaoIGEFE = "FK_ExportacaoIGEFE";
            public const string VersaoSoftware = "VersaoSoftware";
            public const string EnviouFicheiro = "EnviouFicheiro";
            public const string EnvioComSucesso = "EnvioComSucesso";
            public const string RelatorioEnvioFicheiro = "RelatorioEnvioFicheiro";
            public const string NomeFicheiro = "NomeFicheiro";
            public const string EnderecoIP = "EnderecoIP";
            public const string Utilizador = "Utilizador";
            public const string RelatorioErros = "RelatorioErros";
            public const string Ficheiro = "Ficheiro";
            public const string CreatedOn = "CreatedOn";
            public const string CreatedBy = "CreatedBy";
            public const string ModifiedOn = "ModifiedOn";
            public const string ModifiedBy = "ModifiedBy";
        }
    }

    public partial class Turma : ActiveRecord<Turma>
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        /// <summary>
        /// Turma, TurmaAgrupadaParaMISI and MatrizModuloVocacional have only this parameterless
        /// constructor, so creating one loads no row.
        /// </summary>
        public Turma() { }
        public static TableSchema.Table Schema { get { return schema; } }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            // M_Turma is described with three columns only: the key, Designacao and AnoLectivo.
            TableSchema.Table table = new TableSchema.Table("M_Turma", "Regular");
            table.AddColumn(Columns.Pk_Turma, DbType.Int32, true, true);
            table.AddColumn(Columns.Designacao, DbType.AnsiString);
            // AnoLectivo is an Int32 column; no relation to another table is declared for it.
            table.AddColumn(Columns.AnoLectivo, DbType.Int32);
            return table;
        }
        /// <summary>
        /// Each property reads the column named by its Columns constant, so Designacao maps to
        /// "Designacao" and Pk_Turma to "PK_Turma".
        /// </summary>
        public int Pk_Turma { get { return GetColumnValue<int>(Columns.Pk_Turma); } set { SetColumnValue(Columns.Pk_Turma, value); } }
        public string Designacao { get { return GetColumnValue<string>(Columns.Designacao); } set { SetColumnValue(Columns.Designacao, value); } }
        public int AnoLectivo { get { return GetColumnValue<int>(Columns.AnoLectivo); } set { SetColumnValue(Columns.AnoLectivo, value); } }
        public struct Columns
        {
            public const string Pk_Turma = "PK_Turma";
            public const string Designacao = "Designacao";
            public const string AnoLectivo = "AnoLectivo";
        }
    }

    public partial class TurmaAgrupadaParaMISI : ActiveRecord<TurmaAgrupadaParaMISI>
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        public TurmaAgrupadaParaMISI() { }
        public static TableSchema.Table Schema { get { return schema; } }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            // M_TurmaAgrupadaParaMISI pairs two Int32 columns, FK_TurmaAgrupada and
            // FK_TurmaPrincipal, with two Boolean flags.
            TableSchema.Table table = new TableSchema.Table("M_TurmaAgrupadaParaMISI", "Regular");
            table.AddColumn(Columns.Pk_TurmaAgrupadaParaMISI, DbType.Int32, true, true);
            table.AddColumn(Columns.Fk_TurmaAgrupada, DbType.Int32);
            table.AddColumn(Columns.Fk_TurmaPrincipal, DbType.Int32);
            // Regular and Profissional are separate Boolean columns, so a row can carry both,
            // either or neither; no rule between them is declared here.
            table.AddColumn(Columns.Regular, DbType.Boolean);
            table.AddColumn(Columns.Profissional, DbType.Boolean);
            return table;
        }
        public int Pk_TurmaAgrupadaParaMISI { get { return GetColumnValue<int>(Columns.Pk_TurmaAgrupadaParaMISI); } set { SetColumnValue(Columns.Pk_TurmaAgrupadaParaMISI, value); } }
        public int Fk_TurmaAgrupada { get { return GetColumnValue<int>(Columns.Fk_TurmaAgrupada); } set { SetColumnValue(Columns.Fk_TurmaAgrupada, value); } }
        public int Fk_TurmaPrincipal { get { return GetColumnValue<int>(Columns.Fk_TurmaPrincipal); } set { SetColumnValue(Columns.Fk_TurmaPrincipal, value); } }
        public bool Regular { get { return GetColumnValue<bool>(Columns.Regular); } set { SetColumnValue(Columns.Regular, value); } }
        public bool Profissional { get { return GetColumnValue<bool>(Columns.Profissional); } set { SetColumnValue(Columns.Profissional, value); } }
        public struct Columns
        {
            public const string Pk_TurmaAgrupadaParaMISI = "PK_TurmaAgrupadaParaMISI";
            public const string Fk_TurmaAgrupada = "FK_TurmaAgrupada";
            public const string Fk_TurmaPrincipal = "FK_TurmaPrincipal";
            public const string Regular = "Regular";
            public const string Profissional = "Profissional";
        }
    }
    public partial class TurmaAgrupadaParaMISICollection : ActiveList<TurmaAgrupadaParaMISI, TurmaAgrupadaParaMISICollection> { }

    public partial class MatrizModuloVocacional : ActiveRecord<MatrizModuloVocacional>
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        public MatrizModuloVocacional() { }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            // C_MatrizModuloVocacional has four columns: the key, an Int32 FK_MatrizCurricular,
            // the text Cod and the Boolean DoTipoUC.
            TableSchema.Table table = new TableSchema.Table("C_MatrizModuloVocacional", "Regular");
            table.AddColumn(Columns.Pk_MatrizModuloVocacional, DbType.Int32, true, true);
            table.AddColumn(Columns.Fk_MatrizCurricular, DbType.Int32);
            table.AddColumn(Columns.Cod, DbType.AnsiString);
            table.AddColumn(Columns.DoTipoUC, DbType.Boolean);
            return table;
        }
        public int Pk_MatrizModuloVocacional { get { return GetColumnValue<int>(Columns.Pk_MatrizModuloVocacional); } set { SetColumnValue(Columns.Pk_MatrizModuloVocacional, value); } }
        public int Fk_MatrizCurricular { get { return GetColumnValue<int>(Columns.Fk_MatrizCurricular); } set { SetColumnValue(Columns.Fk_MatrizCurricular, value); } }
        public string Cod { get { return GetColumnValue<string>(Columns.Cod); } set { SetColumnValue(Columns.Cod, value); } }
        /// <summary>
        /// DoTipoUC comes back as bool through GetColumnValue&lt;bool&gt;; this class has no
        /// HasValue check for it.
        /// </summary>
        public bool DoTipoUC { get { return GetColumnValue<bool>(Columns.DoTipoUC); } set { SetColumnValue(Columns.DoTipoUC, value); } }
        public struct Columns
        {
            public const string Pk_MatrizModuloVocacional = "PK_MatrizModuloVocacional";
            public const string Fk_MatrizCurricular = "FK_MatrizCurricular";
            public const string Cod = "Cod";
            public const string DoTipoUC = "DoTipoUC";
        }
    }
    public partial class MatrizModuloVocacionalCollection : ActiveList<MatrizModuloVocacional, MatrizModuloVocacionalCollection> { }

    public partial class Configuracao : ActiveRecord<Configuracao>
    {
        /// <summary>
        /// Configuracao builds its schema like the others, but BuildSchema also hands the table to
        /// AddColunasMenu before returning it.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public Configuracao() { }
        public Configuracao(object keyID) { LoadByKey(keyID); }
        /// <summary>
        /// Loads the record through LoadByParam by a single column. Pass a Columns constant as
        /// columnName and the value to look for as columnValue.
        /// </summary>
        public Configuracao(string columnName, object columnValue) { LoadByParam(columnName, columnValue); }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("D_Configuracao", "Regular");
            // Key column of D_Configuracao, declared with the flags true and false; LoadByKey in
            // the keyID constructor uses it.
            table.AddColumn(Columns.Pk_Configuracao, DbType.Int32, true, false);
            table.AddColumn(Columns.Smtp, DbType.AnsiString);
            table.AddColumn(Columns.LoginSMTP, DbType.AnsiString);
            table.AddColumn(Columns.PasswSMTP, DbType.AnsiString);
            table.AddColumn(Columns.SMTPEnableSSL, DbType.Boolean);
            table.AddColumn(Columns.PortaSMTP, DbType.Int32);
            // AddColunasMenu adds further columns to this same table object before it is returned,
            // so they become part of the schema every instance shares. It runs while the static
            // field is still unassigned, so it can work only on the table it is given.
            AddColunasMenu(table);
            return table;
        }
        public int Pk_Configuracao { get { return GetColumnValue<int>(Columns.Pk_Configuracao); } set { SetColumnValue(Columns.Pk_Configuracao, value); } }
        public string Smtp { get { return GetColumnValue<string>(Columns.Smtp); } set { SetColumnValue(Columns.Smtp, value); } }
        public string LoginSMTP { get { return GetColumnValue<string>(Columns.LoginSMTP); } set { SetColumnValue(Columns.LoginSMTP, value); } }
        public string PasswSMTP { get { return GetColumnValue<string>(Columns.PasswSMTP); } set { SetColumnValue(Columns.PasswSMTP, value); } }
        public bool SMTPEnableSSL { get { return GetColumnValue<bool>(Columns.SMTPEnableSSL); } set { SetColumnValue(Columns.SMTPEnableSSL, value); } }
        public int PortaSMTP { get { return GetColumnValue<int>(Columns.PortaSMTP); } set { SetColumnValue(Columns.PortaSMTP, value); } }
        public partial struct Columns
        {
            /// <summary>
            /// Columns is declared partial, so further column constants can join these from another
            /// part of the struct.
            /// </summary>
            public const string Pk_Configuracao = "PK_Configuracao";
            public const string Smtp = "Smtp";
            public const string LoginSMTP = "LoginSMTP";
            public const string PasswSMTP = "PasswSMTP";
            public const string SMTPEnableSSL = "SMTPEnableSSL";
            public const string PortaSMTP = "PortaSMTP";
        }
    }
}
