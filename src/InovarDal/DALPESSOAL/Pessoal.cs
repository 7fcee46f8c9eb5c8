/*
 * Staff-database DAL in SubSonic form. DB supplies the Select and Update entry points, Tables
 * holds the table names the schemas are built on, and every class here builds one static schema on
 * provider "Pessoal". Pessoal is a full ActiveRecord with two typed properties. Like the three
 * lookup classes, it exposes static TableColumn descriptors taken from its shared schema;
 * PessoalTempoServico, Me_Nacionalidade and Me_TipoIdentificacao have no instance members.
 */
using System;
using System.Data;
using SubSonic;

namespace InovarDal.DALPESSOAL
{
    /// <summary>The query entry points of the staff database's generated DAL (SubSonic).</summary>
    public static partial class DB
    {
        /// <summary>
        /// Wraps the column names in a new SubSonic Select, the same shape as the DB class of the
        /// identity database.
        /// </summary>
        public static Select Select(params string[] columns) { return new Select(columns); }
        /// <summary>
        /// Builds a throwaway T only to read its schema, which is why T must be an ActiveRecord
        /// with a parameterless constructor.
        /// </summary>
        public static Update Update<T>() where T : ActiveRecord<T>, new() { return new Update(new T().GetSchema()); }
    }

    public static partial class Tables
    {
        /// <summary>
        /// Table-name constants fed to BuildSchema below, so the schemas and any code using Tables
        /// agree on spelling.
        /// </summary>
        public const string Pessoal = "Pessoal";
        public const string PessoalTempoServico = "PessoalTempoServico";
        public const string Me_Nacionalidade = "Me_Nacionalidade";
        public const string Me_TipoIdentificacao = "Me_TipoIdentificacao";
    }

    /// <summary>A member of staff (table Pessoal), SubSonic generated class.</summary>
    public partial class Pessoal : ActiveRecord<Pessoal>
    {
        /// <summary>
        /// Built once for the type before first use; every column descriptor below calls GetColumn
        /// on this same object.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public Pessoal() { }
        public static TableSchema.Table Schema { get { return schema; } }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table(Tables.Pessoal, "Pessoal");
            // The key is the only column added with the two true flags. The other columns are
            // grouped by type below, so the schema order differs from the Columns order.
            table.AddColumn(Columns.Pk_Pessoal, DbType.Int32, true, true);
            // Every name in this array becomes a DbType.String column, including Docente,
            // ModifiedBy and Fk_TabelaUtilizadores.
            foreach (string coluna in new[] { Columns.MyBrivozaID, Columns.Numproc, Columns.Nome, Columns.Sexo, Columns.Morada, Columns.Telef, Columns.TelemovelInstitucional,
                Columns.EmailInstitucional, Columns.NumeroIdentificacao, Columns.Docente, Columns.ModifiedBy, Columns.Fk_TabelaUtilizadores })
            {
                table.AddColumn(coluna, DbType.String);
            }
            // The four DateTime columns, ModifiedOn among them.
            foreach (string coluna in new[] { Columns.Data_Nas, Columns.Data_Emi, Columns.Data_Val, Columns.ModifiedOn })
            {
                table.AddColumn(coluna, DbType.DateTime);
            }
            // Int32 columns, Cf and Nacionalidade among them.
            foreach (string coluna in new[] { Columns.Id_CodPostal, Columns.Cf, Columns.Nacionalidade, Columns.Fk_TipoIdentificacao })
            {
                table.AddColumn(coluna, DbType.Int32);
            }
            // Activo and Deleted are the only Boolean columns.
            table.AddColumn(Columns.Activo, DbType.Boolean);
            table.AddColumn(Columns.Deleted, DbType.Boolean);
            return table;
        }
        /// <summary>
        /// Only the key and MyBrivozaID have typed row properties; the other columns are read by
        /// name or through the static descriptors.
        /// </summary>
        public int Pk_Pessoal { get { return GetColumnValue<int>(Columns.Pk_Pessoal); } set { SetColumnValue(Columns.Pk_Pessoal, value); } }
        public string MyBrivozaID { get { return GetColumnValue<string>(Columns.MyBrivozaID); } set { SetColumnValue(Columns.MyBrivozaID, value); } }
        /// <summary>
        /// Each descriptor looks the column up in the shared schema on every call. GetColumn finds
        /// it by its Columns name, so each constant used here must match a column added in
        /// BuildSchema.
        /// </summary>
        public static TableSchema.TableColumn Pk_PessoalColumn { get { return schema.GetColumn(Columns.Pk_Pessoal); } }
        public static TableSchema.TableColumn MyBrivozaIDColumn { get { return schema.GetColumn(Columns.MyBrivozaID); } }
        /// <summary>
        /// ModifiedOn has a descriptor, but ModifiedBy and Fk_TabelaUtilizadores have none, though
        /// all three are in the schema.
        /// </summary>
        public static TableSchema.TableColumn ModifiedOnColumn { get { return schema.GetColumn(Columns.ModifiedOn); } }
        public static TableSchema.TableColumn NumprocColumn { get { return schema.GetColumn(Columns.Numproc); } }
        public static TableSchema.TableColumn NomeColumn { get { return schema.GetColumn(Columns.Nome); } }
        public static TableSchema.TableColumn SexoColumn { get { return schema.GetColumn(Columns.Sexo); } }
        public static TableSchema.TableColumn Data_NasColumn { get { return schema.GetColumn(Columns.Data_Nas); } }
        public static TableSchema.TableColumn MoradaColumn { get { return schema.GetColumn(Columns.Morada); } }
        public static TableSchema.TableColumn TelefColumn { get { return schema.GetColumn(Columns.Telef); } }
        public static TableSchema.TableColumn TelemovelInstitucionalColumn { get { return schema.GetColumn(Columns.TelemovelInstitucional); } }
        public static TableSchema.TableColumn EmailInstitucionalColumn { get { return schema.GetColumn(Columns.EmailInstitucional); } }
        public static TableSchema.TableColumn NumeroIdentificacaoColumn { get { return schema.GetColumn(Columns.NumeroIdentificacao); } }
        public static TableSchema.TableColumn Id_CodPostalColumn { get { return schema.GetColumn(Columns.Id_CodPostal); } }
        public static TableSchema.TableColumn Data_EmiColumn { get { return schema.GetColumn(Columns.Data_Emi); } }
        public static TableSchema.TableColumn Data_ValColumn { get { return schema.GetColumn(Columns.Data_Val); } }
        public static TableSchema.TableColumn DocenteColumn { get { return schema.GetColumn(Columns.Docente); } }
        public static TableSchema.TableColumn CfColumn { get { return schema.GetColumn(Columns.Cf); } }
        public static TableSchema.TableColumn NacionalidadeColumn { get { return schema.GetColumn(Columns.Nacionalidade); } }
        public static TableSchema.TableColumn Fk_TipoIdentificacaoColumn { get { return schema.GetColumn(Columns.Fk_TipoIdentificacao); } }
        public static TableSchema.TableColumn ActivoColumn { get { return schema.GetColumn(Columns.Activo); } }
        public static TableSchema.TableColumn DeletedColumn { get { return schema.GetColumn(Columns.Deleted); } }
        /// <summary>
        /// Database names keep their own case; for example, Data_Nas is "DATA_NAS" and Cf is "CF".
        /// </summary>
        public struct Columns
        {
            public const string Pk_Pessoal = "PK_Pessoal";
            public const string MyBrivozaID = "MyBrivozaID";
            public const string ModifiedBy = "ModifiedBy";
            public const string ModifiedOn = "ModifiedOn";
            public const string Numproc = "Numproc";
            public const string Nome = "Nome";
            public const string Sexo = "Sexo";
            public const string Data_Nas = "DATA_NAS";
            public const string Morada = "MORADA";
            public const string Telef = "Telef";
            public const string TelemovelInstitucional = "TelemovelInstitucional";
            public const string EmailInstitucional = "EmailInstitucional";
            public const string NumeroIdentificacao = "NumeroIdentificacao";
            public const string Id_CodPostal = "ID_CodPostal";
            public const string Data_Emi = "Data_Emi";
            public const string Data_Val = "Data_Val";
            public const string Docente = "Docente";
            public const string Cf = "CF";
            public const string Nacionalidade = "Nacionalidade";
            public const string Fk_TipoIdentificacao = "Fk_TipoIdentificacao";
            public const string Activo = "Activo";
            public const string Deleted = "Deleted";
            public const string Fk_TabelaUtilizadores = "Fk_TabelaUtilizadores";
        }
    }

    /// <summary>The years of service of a member of staff (table PessoalTempoServico).</summary>
    public partial class PessoalTempoServico
    {
        /// <summary>
        /// Schema only: this class is not an ActiveRecord, so the schema serves just the two
        /// descriptors below.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table(Tables.PessoalTempoServico, "Pessoal");
            // Id is the key, with both flags true, but no descriptor exposes it.
            table.AddColumn("Id", DbType.Int32, true, true);
            table.AddColumn("Fk_Pessoal", DbType.Int32);
            table.AddColumn("Ano", DbType.Int32);
            return table;
        }
        public static TableSchema.TableColumn Fk_PessoalColumn { get { return schema.GetColumn("Fk_Pessoal"); } }
        public static TableSchema.TableColumn AnoColumn { get { return schema.GetColumn("Ano"); } }
    }

    /// <summary>Nationalities (table Me_Nacionalidade).</summary>
    public partial class Me_Nacionalidade
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table(Tables.Me_Nacionalidade, "Pessoal");
            // The key is added with true, false, like the lookup keys in Misi.cs.
            table.AddColumn("Pk_Nacionalidade", DbType.Int32, true, false);
            table.AddColumn("Nacionalidade", DbType.String);
            return table;
        }
        public static TableSchema.TableColumn Pk_NacionalidadeColumn { get { return schema.GetColumn("Pk_Nacionalidade"); } }
        /// <summary>
        /// Nacionalidade here is this table's text column; the Int32 Nacionalidade in Pessoal is a
        /// column of another table.
        /// </summary>
        public static TableSchema.TableColumn NacionalidadeColumn { get { return schema.GetColumn("Nacionalidade"); } }
    }

    /// <summary>Identification document types (table Me_TipoIdentificacao): Cod is the TipoIdentificacaoEnum code.</summary>
    public partial class Me_TipoIdentificacao
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table(Tables.Me_TipoIdentificacao, "Pessoal");
            // The key is added with true, false; Cod is a separate Int32 column beside it.
            table.AddColumn("Pk_Me_TipoIdentificacao", DbType.Int32, true, false);
            table.AddColumn("Cod", DbType.Int32);
            return table;
        }
        public static TableSchema.TableColumn Pk_Me_TipoIdentificacaoColumn { get { return schema.GetColumn("Pk_Me_TipoIdentificacao"); } }
        public static TableSchema.TableColumn CodColumn { get { return schema.GetColumn("Cod"); } }
    }
}
