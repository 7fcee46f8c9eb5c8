/*
 * Extends the I_IdentAluno record with the columns the IGEFE menu edits. IdentAluno.BuildSchema
 * builds the schema and then calls AddColunasMenu, which appends these columns after the base
 * ones. Each typed property below reads or writes one of these columns through its name in the
 * Columns part of this partial struct, so a new column here also needs a matching constant. The
 * parent fields come in pairs, one ending in Pai and one in Mae, and both halves of a pair have
 * the same type.
 */
using System;
using System.Data;
using SubSonic;

namespace InovarDal.DALIDENT
{
    /// <summary>The columns of I_IdentAluno that the IGEFE menu corrects: the pupil's documents and countries, and the parents' details (filiação).</summary>
    public partial class IdentAluno
    {
        /// <summary>
        /// Called from IdentAluno.BuildSchema while the static schema is built, after ModifiedOn
        /// has been added. The order of the AddColumn calls here sets the order of these columns in
        /// the schema.
        /// </summary>
        private static void AddColunasMenu(TableSchema.Table table)
        {
            // The pupil's two country-related ids are Int32 keys, as are the document-issuer ids
            // further down.
            table.AddColumn(Columns.Id_Nacionalidade, DbType.Int32);
            table.AddColumn(Columns.Id_NaturalidadePais, DbType.Int32);
            // SubsidioNumero and N_Benef are Unicode strings (DbType.String), unlike the
            // AnsiString text columns of the base schema.
            table.AddColumn(Columns.SubsidioNumero, DbType.String);
            table.AddColumn(Columns.N_Benef, DbType.String);
            table.AddColumn(Columns.Id_PaisEmissorDoc, DbType.Int32);
            // From here on every field is a pair, a Pai column followed by its Mae counterpart,
            // starting with the two plain Pai and Mae columns.
            table.AddColumn(Columns.Pai, DbType.String);
            table.AddColumn(Columns.Mae, DbType.String);
            // The NFiscal pair is numeric (Int32), like NFiscal on the pupil, while the Niss and
            // Sns pairs below are strings.
            table.AddColumn(Columns.NFiscalPAI, DbType.Int32);
            table.AddColumn(Columns.NFiscalMAE, DbType.Int32);
            table.AddColumn(Columns.NissPai, DbType.String);
            table.AddColumn(Columns.NissMae, DbType.String);
            table.AddColumn(Columns.SnsPai, DbType.String);
            table.AddColumn(Columns.SnsMae, DbType.String);
            table.AddColumn(Columns.Id_PaisEmissorDoc_Pai, DbType.Int32);
            table.AddColumn(Columns.Id_PaisEmissorDoc_Mae, DbType.Int32);
            // The parents' dates are DateTime columns. Unlike ValidadeDocIdent they have no
            // HasValue helper, so the typed properties, being non-nullable DateTime, cannot
            // express an empty value.
            table.AddColumn(Columns.DataNascimento_Pai, DbType.DateTime);
            table.AddColumn(Columns.DataNascimento_Mae, DbType.DateTime);
            table.AddColumn(Columns.Id_Nacionalidade_Pai, DbType.Int32);
            table.AddColumn(Columns.Id_Nacionalidade_Mae, DbType.Int32);
            // Document type and document text for each parent: IdTipoDoc* holds an Int32 id and
            // DocIdent_* holds the text.
            table.AddColumn(Columns.IdTipoDocPai, DbType.Int32);
            table.AddColumn(Columns.IdTipoDocMae, DbType.Int32);
            table.AddColumn(Columns.DocIdent_Pai, DbType.String);
            table.AddColumn(Columns.DocIdent_Mae, DbType.String);
            table.AddColumn(Columns.MoradaPai, DbType.String);
            table.AddColumn(Columns.MoradaMae, DbType.String);
            // Each parent's postal code is kept as three text columns (CP4, CP3, CPLocalidade),
            // while the pupil refers to a postal code through the Int32 Id_Codigo_Postal.
            table.AddColumn(Columns.CP4Pai, DbType.String);
            table.AddColumn(Columns.CP3Pai, DbType.String);
            table.AddColumn(Columns.CPLocalidadePai, DbType.String);
            table.AddColumn(Columns.CP4Mae, DbType.String);
            table.AddColumn(Columns.CP3Mae, DbType.String);
            table.AddColumn(Columns.CPLocalidadeMae, DbType.String);
        }
        /// <summary>
        /// Each property converts through GetColumnValue&lt;T&gt; and SetColumnValue with its
        /// Columns constant, so its C# type must agree with the DbType given above; for example,
        /// Id_Nacionalidade is Int32 there and int here.
        /// </summary>
        public int Id_Nacionalidade { get { return GetColumnValue<int>(Columns.Id_Nacionalidade); } set { SetColumnValue(Columns.Id_Nacionalidade, value); } }
        public int Id_NaturalidadePais { get { return GetColumnValue<int>(Columns.Id_NaturalidadePais); } set { SetColumnValue(Columns.Id_NaturalidadePais, value); } }
        public string SubsidioNumero { get { return GetColumnValue<string>(Columns.SubsidioNumero); } set { SetColumnValue(Columns.SubsidioNumero, value); } }
        public string N_Benef { get { return GetColumnValue<string>(Columns.N_Benef); } set { SetColumnValue(Columns.N_Benef, value); } }
        public int Id_PaisEmissorDoc { get { return GetColumnValue<int>(Columns.Id_PaisEmissorDoc); } set { SetColumnValue(Columns.Id_PaisEmissorDoc, value); } }
        public string Pai { get { return GetColumnValue<string>(Columns.Pai); } set { SetColumnValue(Columns.Pai, value); } }
        public string Mae { get { return GetColumnValue<string>(Columns.Mae); } set { SetColumnValue(Columns.Mae, value); } }
        public int NFiscalPAI { get { return GetColumnValue<int>(Columns.NFiscalPAI); } set { SetColumnValue(Columns.NFiscalPAI, value); } }
        public int NFiscalMAE { get { return GetColumnValue<int>(Columns.NFiscalMAE); } set { SetColumnValue(Columns.NFiscalMAE, value); } }
        public string NissPai { get { return GetColumnValue<string>(Columns.NissPai); } set { SetColumnValue(Columns.NissPai, value); } }
        public string NissMae { get { return GetColumnValue<string>(Columns.NissMae); } set { SetColumnValue(Columns.NissMae, value); } }
        public string SnsPai { get { return GetColumnValue<string>(Columns.SnsPai); } set { SetColumnValue(Columns.SnsPai, value); } }
        public string SnsMae { get { return GetColumnValue<string>(Columns.SnsMae); } set { SetColumnValue(Columns.SnsMae, value); } }
        public int Id_PaisEmissorDoc_Pai { get { return GetColumnValue<int>(Columns.Id_PaisEmissorDoc_Pai); } set { SetColumnValue(Columns.Id_PaisEmissorDoc_Pai, value); } }
        public int Id_PaisEmissorDoc_Mae { get { return GetColumnValue<int>(Columns.Id_PaisEmissorDoc_Mae); } set { SetColumnValue(Columns.Id_PaisEmissorDoc_Mae, value); } }
        /// <summary>
        /// Reading as DateTime gives a non-nullable value. Code that needs to detect a missing date
        /// must read the column as DateTime?, the way ValidadeDocIdentHasValue does.
        /// </summary>
        public DateTime DataNascimento_Pai { get { return GetColumnValue<DateTime>(Columns.DataNascimento_Pai); } set { SetColumnValue(Columns.DataNascimento_Pai, value); } }
        public DateTime DataNascimento_Mae { get { return GetColumnValue<DateTime>(Columns.DataNascimento_Mae); } set { SetColumnValue(Columns.DataNascimento_Mae, value); } }
        public int Id_Nacionalidade_Pai { get { return GetColumnValue<int>(Columns.Id_Nacionalidade_Pai); } set { SetColumnValue(Columns.Id_Nacionalidade_Pai, value); } }
        public int Id_Nacionalidade_Mae { get { return GetColumnValue<int>(Columns.Id_Nacionalidade_Mae); } set { SetColumnValue(Columns.Id_Nacionalidade_Mae, value); } }
        public int IdTipoDocPai { get { return GetColumnValue<int>(Columns.IdTipoDocPai); } set { SetColumnValue(Columns.IdTipoDocPai, value); } }
        public int IdTipoDocMae { get { return GetColumnValue<int>(Columns.IdTipoDocMae); } set { SetColumnValue(Columns.IdTipoDocMae, value); } }
        public string DocIdent_Pai { get { return GetColumnValue<string>(Columns.DocIdent_Pai); } set { SetColumnValue(Columns.DocIdent_Pai, value); } }
        public string DocIdent_Mae { get { return GetColumnValue<string>(Columns.DocIdent_Mae); } set { SetColumnValue(Columns.DocIdent_Mae, value); } }
        public string MoradaPai { get { return GetColumnValue<string>(Columns.MoradaPai); } set { SetColumnValue(Columns.MoradaPai, value); } }
        public string MoradaMae { get { return GetColumnValue<string>(Columns.MoradaMae); } set { SetColumnValue(Columns.MoradaMae, value); } }
        public string CP4Pai { get { return GetColumnValue<string>(Columns.CP4Pai); } set { SetColumnValue(Columns.CP4Pai, value); } }
        public string CP3Pai { get { return GetColumnValue<string>(Columns.CP3Pai); } set { SetColumnValue(Columns.CP3Pai, value); } }
        public string CPLocalidadePai { get { return GetColumnValue<string>(Columns.CPLocalidadePai); } set { SetColumnValue(Columns.CPLocalidadePai, value); } }
        public string CP4Mae { get { return GetColumnValue<string>(Columns.CP4Mae); } set { SetColumnValue(Columns.CP4Mae, value); } }
        public string CP3Mae { get { return GetColumnValue<string>(Columns.CP3Mae); } set { SetColumnValue(Columns.CP3Mae, value); } }
        public string CPLocalidadeMae { get { return GetColumnValue<string>(Columns.CPLocalidadeMae); } set { SetColumnValue(Columns.CPLocalidadeMae, value); } }
        public partial struct Columns
        {
            /// <summary>
            /// The constants hold the database column names, which can differ from the property
            /// names in case or prefix; for example, Id_Nacionalidade maps to "ID_Nacionalidade".
            /// This is the same partial Columns struct as in IdentAluno.cs.
            /// </summary>
            public const string Id_Nacionalidade = "ID_Nacionalidade";
            public const string Id_NaturalidadePais = "ID_NaturalidadePais";
            public const string SubsidioNumero = "SubsidioNumero";
            /// <summary>
            /// N_Benef is stored under the all-caps name N_BENEF.
            /// </summary>
            public const string N_Benef = "N_BENEF";
            public const string Id_PaisEmissorDoc = "ID_PaisEmissorDoc";
            public const string Pai = "Pai";
            public const string Mae = "Mae";
            public const string NFiscalPAI = "NFiscalPAI";
            public const string NFiscalMAE = "NFiscalMAE";
            public const string NissPai = "NissPai";
            public const string NissMae = "NissMae";
            public const string SnsPai = "SnsPai";
            public const string SnsMae = "SnsMae";
            public const string Id_PaisEmissorDoc_Pai = "ID_PaisEmissorDoc_Pai";
            public const string Id_PaisEmissorDoc_Mae = "ID_PaisEmissorDoc_Mae";
            public const string DataNascimento_Pai = "DataNascimento_Pai";
            public const string DataNascimento_Mae = "DataNascimento_Mae";
            public const string Id_Nacionalidade_Pai = "ID_Nacionalidade_Pai";
            public const string Id_Nacionalidade_Mae = "ID_Nacionalidade_Mae";
            /// <summary>
            /// The parent document-type columns have no underscore before Pai or Mae
            /// (IdTipoDocPai), while the issuer columns have one (ID_PaisEmissorDoc_Pai). These
            /// strings must match the database exactly.
            /// </summary>
            public const string IdTipoDocPai = "IdTipoDocPai";
            public const string IdTipoDocMae = "IdTipoDocMae";
            public const string DocIdent_Pai = "DocIdent_Pai";
            public const string DocIdent_Mae = "DocIdent_Mae";
            public const string MoradaPai = "MoradaPai";
            public const string MoradaMae = "MoradaMae";
            public const string CP4Pai = "CP4Pai";
            public const string CP3Pai = "CP3Pai";
            public const string CPLocalidadePai = "CPLocalidadePai";
            public const string CP4Mae = "CP4Mae";
            public const string CP3Mae = "CP3Mae";
            public const string CPLocalidadeMae = "CPLocalidadeMae";
        }
    }
}
