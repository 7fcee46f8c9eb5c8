// The SubSonic classes (generated DAL) of the identity database, and of the regular database's guardians.
using System;
using System.Data;
using SubSonic;

namespace InovarDal.DALIDENT
{
    public static partial class Tables
    {
        /// <summary>
        /// Holds the same text as the table name written in NomeAnoEscolar.BuildSchema, but as a
        /// separate literal, so renaming the table means changing both strings.
        /// </summary>
        public const string NomeAnoEscolar = "D_NomeAnoEscolar";
    }

    public partial class Escola : ActiveRecord<Escola>
    {
        /// <summary>
        /// Built once per type and shared by all Escola instances. BuildSchema finishes before the
        /// field is set, so GetSchema returns a complete table description.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        /// <summary>
        /// The empty constructor creates a record with no row loaded; the keyID constructor below
        /// loads one.
        /// </summary>
        public Escola() { }
        /// <summary>
        /// Loads the row whose PK_Escola equals keyID.
        /// </summary>
        public Escola(object keyID) { LoadByKey(keyID); }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            // Escola and the other identity tables below pass "Ident" as the second argument.
            // EncarregadoEducacao, though declared in this namespace, passes "Regular" like the
            // DALENSINOBASICO records; that argument, not the namespace, is what the schema
            // carries.
            TableSchema.Table table = new TableSchema.Table("Escola", "Ident");
            // PK_Escola is declared with the flags true and false, like the keys of AnoLectivo and
            // NomeAnoEscolar; EscolasAgrupamento and EncarregadoEducacao pass true for both.
            table.AddColumn(Columns.Pk_Escola, DbType.Int32, true, false);
            table.AddColumn(Columns.CodigoEscola, DbType.AnsiString);
            table.AddColumn(Columns.Nif, DbType.AnsiString);
            // UsaSemestres and AnoInicialSemestres are two separate columns, a Boolean and an
            // Int32; the schema does not tie one to the other.
            table.AddColumn(Columns.UsaSemestres, DbType.Boolean);
            table.AddColumn(Columns.AnoInicialSemestres, DbType.Int32);
            table.AddColumn(Columns.Email, DbType.AnsiString);
            // Every foreign key here is a plain Int32 column; no relation to another table is
            // declared in the schema.
            table.AddColumn(Columns.Fk_Dre, DbType.Int32);
            table.AddColumn(Columns.EscolaE360, DbType.Boolean);
            table.AddColumn(Columns.NomeImpressao, DbType.AnsiString);
            table.AddColumn(Columns.Morada, DbType.AnsiString);
            table.AddColumn(Columns.Fk_CodigoPostal, DbType.Int32);
            table.AddColumn(Columns.Fk_Concelho, DbType.Int32);
            table.AddColumn(Columns.Fk_Freguesia, DbType.Int32);
            // Fk_TipoContratoME is the one column of Escola given a HasValue property, which is
            // how a caller can tell a null from a number.
            table.AddColumn(Columns.Fk_TipoContratoME, DbType.Int32);
            return table;
        }
        /// <summary>
        /// Each getter converts the stored value to the declared property type through
        /// GetColumnValue&lt;T&gt;, using the Columns constant that also built the schema.
        /// </summary>
        public int Pk_Escola { get { return GetColumnValue<int>(Columns.Pk_Escola); } set { SetColumnValue(Columns.Pk_Escola, value); } }
        public string CodigoEscola { get { return GetColumnValue<string>(Columns.CodigoEscola); } set { SetColumnValue(Columns.CodigoEscola, value); } }
        public string Nif { get { return GetColumnValue<string>(Columns.Nif); } set { SetColumnValue(Columns.Nif, value); } }
        public bool UsaSemestres { get { return GetColumnValue<bool>(Columns.UsaSemestres); } set { SetColumnValue(Columns.UsaSemestres, value); } }
        public int AnoInicialSemestres { get { return GetColumnValue<int>(Columns.AnoInicialSemestres); } set { SetColumnValue(Columns.AnoInicialSemestres, value); } }
        public string Email { get { return GetColumnValue<string>(Columns.Email); } set { SetColumnValue(Columns.Email, value); } }
        public int Fk_Dre { get { return GetColumnValue<int>(Columns.Fk_Dre); } set { SetColumnValue(Columns.Fk_Dre, value); } }
        public bool EscolaE360 { get { return GetColumnValue<bool>(Columns.EscolaE360); } set { SetColumnValue(Columns.EscolaE360, value); } }
        public string NomeImpressao { get { return GetColumnValue<string>(Columns.NomeImpressao); } set { SetColumnValue(Columns.NomeImpressao, value); } }
        public string Morada { get { return GetColumnValue<string>(Columns.Morada); } set { SetColumnValue(Columns.Morada, value); } }
        public int Fk_CodigoPostal { get { return GetColumnValue<int>(Columns.Fk_CodigoPostal); } set { SetColumnValue(Columns.Fk_CodigoPostal, value); } }
        public int Fk_Concelho { get { return GetColumnValue<int>(Columns.Fk_Concelho); } set { SetColumnValue(Columns.Fk_Concelho, value); } }
        public int Fk_Freguesia { get { return GetColumnValue<int>(Columns.Fk_Freguesia); } set { SetColumnValue(Columns.Fk_Freguesia, value); } }
        public int Fk_TipoContratoME { get { return GetColumnValue<int>(Columns.Fk_TipoContratoME); } set { SetColumnValue(Columns.Fk_TipoContratoME, value); } }
        /// <summary>
        /// Reads the raw value as object, so a database null stays null instead of being turned
        /// into an int. For example, a row whose Fk_TipoContratoME is null gives false here, while
        /// the int property alone would not show the difference.
        /// </summary>
        public bool Fk_TipoContratoMEHasValue { get { return GetColumnValue<object>(Columns.Fk_TipoContratoME) != null; } }
        /// <summary>
        /// The constants are the exact database column names, and their case is not uniform:
        /// "FK_Dre" but "Fk_CodigoPostal", "Fk_Concelho" and "Fk_Freguesia". Each must stay as
        /// written, because the schema and the properties both use it.
        /// </summary>
        public struct Columns
        {
            public const string Pk_Escola = "PK_Escola";
            public const string CodigoEscola = "CodigoEscola";
            public const string Nif = "Nif";
            public const string UsaSemestres = "UsaSemestres";
            public const string AnoInicialSemestres = "AnoInicialSemestres";
            public const string Email = "Email";
            public const string Fk_Dre = "FK_Dre";
            public const string EscolaE360 = "EscolaE360";
            public const string NomeImpressao = "NomeImpressao";
            public const string Morada = "Morada";
            public const string Fk_CodigoPostal = "Fk_CodigoPostal";
            public const string Fk_Concelho = "Fk_Concelho";
            public const string Fk_Freguesia = "Fk_Freguesia";
            public const string Fk_TipoContratoME = "Fk_TipoContratoME";
        }
    }

    public partial class EscolasAgrupamento : ActiveRecord<EscolasAgrupamento>
    {
        /// <summary>
        /// EscolasAgrupamento keeps its schema private, without a static Schema property; callers
        /// reach it through GetSchema.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public EscolasAgrupamento() { }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            // D_EscolasAgrupamento holds two code columns, CodigoEscolaMISI and CodigoEscola, plus
            // NomeEscola, all AnsiString text.
            TableSchema.Table table = new TableSchema.Table("D_EscolasAgrupamento", "Ident");
            table.AddColumn(Columns.Pk_EscolaAgrupamento, DbType.Int32, true, true);
            table.AddColumn(Columns.CodigoEscolaMISI, DbType.AnsiString);
            table.AddColumn(Columns.CodigoEscola, DbType.AnsiString);
            table.AddColumn(Columns.NomeEscola, DbType.AnsiString);
            return table;
        }
        public int Pk_EscolaAgrupamento { get { return GetColumnValue<int>(Columns.Pk_EscolaAgrupamento); } set { SetColumnValue(Columns.Pk_EscolaAgrupamento, value); } }
        public string CodigoEscolaMISI { get { return GetColumnValue<string>(Columns.CodigoEscolaMISI); } set { SetColumnValue(Columns.CodigoEscolaMISI, value); } }
        /// <summary>
        /// CodigoEscola here is its own column of D_EscolasAgrupamento; the schema declares no link
        /// to the CodigoEscola of Escola.
        /// </summary>
        public string CodigoEscola { get { return GetColumnValue<string>(Columns.CodigoEscola); } set { SetColumnValue(Columns.CodigoEscola, value); } }
        public string NomeEscola { get { return GetColumnValue<string>(Columns.NomeEscola); } set { SetColumnValue(Columns.NomeEscola, value); } }
        public struct Columns
        {
            public const string Pk_EscolaAgrupamento = "PK_EscolaAgrupamento";
            public const string CodigoEscolaMISI = "CodigoEscolaMISI";
            public const string CodigoEscola = "CodigoEscola";
            public const string NomeEscola = "NomeEscola";
        }
    }
    public partial class EscolasAgrupamentoCollection : ActiveList<EscolasAgrupamento, EscolasAgrupamentoCollection> { }

    public partial class AnoLectivo : ActiveRecord<AnoLectivo>
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        public AnoLectivo() { }
        /// <summary>
        /// AnoLectivo has no key constructor. This one loads through LoadByParam, so a caller
        /// passes a Columns constant such as Columns.Ano with the value to match.
        /// </summary>
        public AnoLectivo(string columnName, object columnValue) { LoadByParam(columnName, columnValue); }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("D_AnoLectivo", "Ident");
            // The key of D_AnoLectivo is the Ano column itself, flagged true and false; Fk_Escola
            // is declared as an ordinary Int32 column, not as part of the key.
            table.AddColumn(Columns.Ano, DbType.Int32, true, false);
            table.AddColumn(Columns.Fk_Escola, DbType.Int32);
            // P1DataFim, P2DataFim and P3DataFim are three DateTime columns read through
            // non-nullable DateTime properties, and this class offers no HasValue check for them.
            table.AddColumn(Columns.P1DataFim, DbType.DateTime);
            table.AddColumn(Columns.P2DataFim, DbType.DateTime);
            table.AddColumn(Columns.P3DataFim, DbType.DateTime);
            return table;
        }
        public int Ano { get { return GetColumnValue<int>(Columns.Ano); } set { SetColumnValue(Columns.Ano, value); } }
        public int Fk_Escola { get { return GetColumnValue<int>(Columns.Fk_Escola); } set { SetColumnValue(Columns.Fk_Escola, value); } }
        public DateTime P1DataFim { get { return GetColumnValue<DateTime>(Columns.P1DataFim); } set { SetColumnValue(Columns.P1DataFim, value); } }
        public DateTime P2DataFim { get { return GetColumnValue<DateTime>(Columns.P2DataFim); } set { SetColumnValue(Columns.P2DataFim, value); } }
        public DateTime P3DataFim { get { return GetColumnValue<DateTime>(Columns.P3DataFim); } set { SetColumnValue(Columns.P3DataFim, value); } }
        public struct Columns
        {
            public const string Ano = "Ano";
            public const string Fk_Escola = "Fk_Escola";
            public const string P1DataFim = "P1DataFim";
            public const string P2DataFim = "P2DataFim";
            public const string P3DataFim = "P3DataFim";
        }
    }

    public partial class NomeAnoEscolar : ActiveRecord<NomeAnoEscolar>
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        public NomeAnoEscolar() { }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("D_NomeAnoEscolar", "Ident");
            table.AddColumn(Columns.Pk_NomeAnoEscolar, DbType.Int32, true, false);
            // NomeAbreviadoParaTurma and Designacao are the two text columns, both AnsiString.
            table.AddColumn(Columns.NomeAbreviadoParaTurma, DbType.AnsiString);
            table.AddColumn(Columns.Designacao, DbType.AnsiString);
            return table;
        }
        public int Pk_NomeAnoEscolar { get { return GetColumnValue<int>(Columns.Pk_NomeAnoEscolar); } set { SetColumnValue(Columns.Pk_NomeAnoEscolar, value); } }
        public string NomeAbreviadoParaTurma { get { return GetColumnValue<string>(Columns.NomeAbreviadoParaTurma); } set { SetColumnValue(Columns.NomeAbreviadoParaTurma, value); } }
        public string Designacao { get { return GetColumnValue<string>(Columns.Designacao); } set { SetColumnValue(Columns.Designacao, value); } }
        public struct Columns
        {
            public const string Pk_NomeAnoEscolar = "PK_NomeAnoEscolar";
            public const string NomeAbreviadoParaTurma = "NomeAbreviadoParaTurma";
            public const string Designacao = "Designacao";
        }
    }
    public partial class NomeAnoEscolarCollection : ActiveList<NomeAnoEscolar, NomeAnoEscolarCollection> { }

    public partial class EncarregadoEducacao : ActiveRecord<EncarregadoEducacao>
    {
        /// <summary>
        /// EncarregadoEducacao has twenty-three columns, the most of any record in this namespace.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public EncarregadoEducacao() { }
        /// <summary>
        /// Loads the row whose PK_EncarregadoEducacao equals keyID.
        /// </summary>
        public EncarregadoEducacao(object keyID) { LoadByKey(keyID); }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            // D_EncarregadoEducacao is described with "Regular" as its second argument, the same
            // value the DALENSINOBASICO tables pass.
            TableSchema.Table table = new TableSchema.Table("D_EncarregadoEducacao", "Regular");
            table.AddColumn(Columns.Pk_EncarregadoEducacao, DbType.Int32, true, true);
            table.AddColumn(Columns.Nome, DbType.AnsiString);
            // NIF is declared as Int32, so the property is an int and NifHasValue is the way to
            // tell a null NIF from a stored number.
            table.AddColumn(Columns.Nif, DbType.Int32);
            table.AddColumn(Columns.Tipo, DbType.Int32);
            table.AddColumn(Columns.Fk_Naturalidade, DbType.Int32);
            table.AddColumn(Columns.Fk_Nacionalidade, DbType.Int32);
            table.AddColumn(Columns.Residencia, DbType.AnsiString);
            table.AddColumn(Columns.Fk_CodigoPostal, DbType.Int32);
            table.AddColumn(Columns.Email, DbType.AnsiString);
            // Telefone, Telemovel, Sns and Niss are AnsiString text columns, so any leading zeros
            // or symbols in them are kept as written.
            table.AddColumn(Columns.Telefone, DbType.AnsiString);
            table.AddColumn(Columns.Telemovel, DbType.AnsiString);
            table.AddColumn(Columns.Sns, DbType.AnsiString);
            table.AddColumn(Columns.Niss, DbType.AnsiString);
            table.AddColumn(Columns.CodigoEnquadramento, DbType.AnsiString);
            table.AddColumn(Columns.PlataformaConsentimento, DbType.AnsiString);
            // DataNascimento is a DateTime column with a non-nullable DateTime property and no
            // HasValue check.
            table.AddColumn(Columns.DataNascimento, DbType.DateTime);
            table.AddColumn(Columns.Sexo, DbType.AnsiString);
            // FK_PaisEmissorDoc is one of only two columns here with a HasValue property, the
            // other being NIF.
            table.AddColumn(Columns.Fk_PaisEmissorDoc, DbType.Int32);
            table.AddColumn(Columns.DocIdent, DbType.AnsiString);
            table.AddColumn(Columns.Fk_Distrito, DbType.Int32);
            table.AddColumn(Columns.Fk_Concelho, DbType.Int32);
            table.AddColumn(Columns.Fk_Freguesia, DbType.Int32);
            // IdTipoDoc is an Int32 column whose name has no FK_ prefix, and it has no HasValue
            // property.
            table.AddColumn(Columns.IdTipoDoc, DbType.Int32);
            return table;
        }
        public int Pk_EncarregadoEducacao { get { return GetColumnValue<int>(Columns.Pk_EncarregadoEducacao); } set { SetColumnValue(Columns.Pk_EncarregadoEducacao, value); } }
        public string Nome { get { return GetColumnValue<string>(Columns.Nome); } set { SetColumnValue(Columns.Nome, value); } }
        public int Nif { get { return GetColumnValue<int>(Columns.Nif); } set { SetColumnValue(Columns.Nif, value); } }
        /// <summary>
        /// Reads NIF as object so that a database null stays null; the int Nif property gives no
        /// way to see that.
        /// </summary>
        public bool NifHasValue { get { return GetColumnValue<object>(Columns.Nif) != null; } }
        public int Tipo { get { return GetColumnValue<int>(Columns.Tipo); } set { SetColumnValue(Columns.Tipo, value); } }
        public int Fk_Naturalidade { get { return GetColumnValue<int>(Columns.Fk_Naturalidade); } set { SetColumnValue(Columns.Fk_Naturalidade, value); } }
        public int Fk_Nacionalidade { get { return GetColumnValue<int>(Columns.Fk_Nacionalidade); } set { SetColumnValue(Columns.Fk_Nacionalidade, value); } }
        public string Residencia { get { return GetColumnValue<string>(Columns.Residencia); } set { SetColumnValue(Columns.Residencia, value); } }
        public int Fk_CodigoPostal { get { return GetColumnValue<int>(Columns.Fk_CodigoPostal); } set { SetColumnValue(Columns.Fk_CodigoPostal, value); } }
        public string Email { get { return GetColumnValue<string>(Columns.Email); } set { SetColumnValue(Columns.Email, value); } }
        public string Telefone { get { return GetColumnValue<string>(Columns.Telefone); } set { SetColumnValue(Columns.Telefone, value); } }
        public string Telemovel { get { return GetColumnValue<string>(Columns.Telemovel); } set { SetColumnValue(Columns.Telemovel, value); } }
        public string Sns { get { return GetColumnValue<string>(Columns.Sns); } set { SetColumnValue(Columns.Sns, value); } }
        public string Niss { get { return GetColumnValue<string>(Columns.Niss); } set { SetColumnValue(Columns.Niss, value); } }
        public string CodigoEnquadramento { get { return GetColumnValue<string>(Columns.CodigoEnquadramento); } set { SetColumnValue(Columns.CodigoEnquadramento, value); } }
        public string PlataformaConsentimento { get { return GetColumnValue<string>(Columns.PlataformaConsentimento); } set { SetColumnValue(Columns.PlataformaConsentimento, value); } }
        public DateTime DataNascimento { get { return GetColumnValue<DateTime>(Columns.DataNascimento); } set { SetColumnValue(Columns.DataNascimento, value); } }
        public string Sexo { get { return GetColumnValue<string>(Columns.Sexo); } set { SetColumnValue(Columns.Sexo, value); } }
        public int Fk_PaisEmissorDoc { get { return GetColumnValue<int>(Columns.Fk_PaisEmissorDoc); } set { SetColumnValue(Columns.Fk_PaisEmissorDoc, value); } }
        /// <summary>
        /// Same check for FK_PaisEmissorDoc: true only when the column holds a value, which
        /// Fk_PaisEmissorDoc as an int cannot show.
        /// </summary>
        public bool Fk_PaisEmissorDocHasValue { get { return GetColumnValue<object>(Columns.Fk_PaisEmissorDoc) != null; } }
        public string DocIdent { get { return GetColumnValue<string>(Columns.DocIdent); } set { SetColumnValue(Columns.DocIdent, value); } }
        public int Fk_Distrito { get { return GetColumnValue<int>(Columns.Fk_Distrito); } set { SetColumnValue(Columns.Fk_Distrito, value); } }
        public int Fk_Concelho { get { return GetColumnValue<int>(Columns.Fk_Concelho); } set { SetColumnValue(Columns.Fk_Concelho, value); } }
        public int Fk_Freguesia { get { return GetColumnValue<int>(Columns.Fk_Freguesia); } set { SetColumnValue(Columns.Fk_Freguesia, value); } }
        public int IdTipoDoc { get { return GetColumnValue<int>(Columns.IdTipoDoc); } set { SetColumnValue(Columns.IdTipoDoc, value); } }
        /// <summary>
        /// The database names differ in case from the properties: Nif maps to "NIF", Email to
        /// "EMAIL", and the Fk_ properties to "FK_" columns. The constant text, not the property
        /// name, is what the schema and queries use.
        /// </summary>
        public struct Columns
        {
            public const string Pk_EncarregadoEducacao = "PK_EncarregadoEducacao";
            public const string Nome = "Nome";
            public const string Nif = "NIF";
            public const string Tipo = "Tipo";
            public const string Fk_Naturalidade = "FK_Naturalidade";
            public const string Fk_Nacionalidade = "FK_Nacionalidade";
            public const string Residencia = "Residencia";
            public const string Fk_CodigoPostal = "FK_CodigoPostal";
            public const string Email = "EMAIL";
            public const string Telefone = "Telefone";
            public const string Telemovel = "Telemovel";
            public const string Sns = "Sns";
            public const string Niss = "Niss";
            public const string CodigoEnquadramento = "CodigoEnquadramento";
            public const string PlataformaConsentimento = "PlataformaConsentimento";
            public const string DataNascimento = "DataNascimento";
            public const string Sexo = "Sexo";
            public const string Fk_PaisEmissorDoc = "FK_PaisEmissorDoc";
            public const string DocIdent = "DocIdent";
            public const string Fk_Distrito = "FK_Distrito";
            public const string Fk_Concelho = "FK_Concelho";
            public const string Fk_Freguesia = "FK_Freguesia";
            public const string IdTipoDoc = "IdTipoDoc";
        }
    }
    public partial class EncarregadoEducacaoCollection : ActiveList<EncarregadoEducacao, EncarregadoEducacaoCollection> { }
}
