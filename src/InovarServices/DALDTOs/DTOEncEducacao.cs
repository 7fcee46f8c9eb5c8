/*
 * Carries a guardian's data between a SubSonic record and the rest of the code. De reads each
 * column by name into the DTO. GravarEm writes the fields back, letting Mudar set only the columns
 * whose value differs, and then saves the record under the given user. Both methods take the
 * document-type column's name because that column is named differently in the two tables.
 */
using System;
using SubSonic;

namespace InovarServices.DALDTOs
{
    /// <summary>A guardian's details as the enrolment shows them (D_EncarregadoEducacao of the regular or the professional database).</summary>
    public partial class DTOEncEducacao
    {
        /// <summary>1 = pai, 2 = mãe, 9 = o próprio aluno.</summary>
        public int Tipo { get; set; }
        public int PK_EncarregadoEducacao { get; set; }
        /// <summary>The guardian's name is not copied to the pupil's filiação.</summary>
        public bool IgnoraSincronizacao { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Read and written as an int, so a NIF held here cannot keep leading zeros.
        /// </summary>
        public int Nif { get; set; }
        public string Niss { get; set; }
        public int IdTipoDoc { get; set; }
        public string DocIdent { get; set; }
        public string Residencia { get; set; }
        public int Fk_CodigoPostal { get; set; }
        public string Sns { get; set; }
        public int Fk_PaisEmissorDoc { get; set; }
        public DateTime DataNascimento { get; set; }
        public string Sexo { get; set; }
        public int Fk_Nacionalidade { get; set; }
        public int Fk_Naturalidade { get; set; }
        public string Email { get; set; }

        /// <summary>The DTO of a guardian's record (regular or professional SubSonic class; the document type's column differs).</summary>
        internal static DTOEncEducacao De<T>(ActiveRecord<T> ee, string colunaTipoDoc, bool ignoraSincronizacao) where T : ActiveRecord<T>, new()
        {
            // The flag is not read from any column; it comes from the caller, and GravarEm does
            // not write it back.
            return new DTOEncEducacao
            {
                PK_EncarregadoEducacao = ee.GetColumnValue<int>("PK_EncarregadoEducacao"), Tipo = ee.GetColumnValue<int>("Tipo"),
                IgnoraSincronizacao = ignoraSincronizacao, Nome = ee.GetColumnValue<string>("Nome"), Nif = ee.GetColumnValue<int>("NIF"),
                Niss = ee.GetColumnValue<string>("Niss"), IdTipoDoc = ee.GetColumnValue<int>(colunaTipoDoc), DocIdent = ee.GetColumnValue<string>("DocIdent"),
                Residencia = ee.GetColumnValue<string>("Residencia"), Fk_CodigoPostal = ee.GetColumnValue<int>("FK_CodigoPostal"), Sns = ee.GetColumnValue<string>("Sns"),
                Fk_PaisEmissorDoc = ee.GetColumnValue<int>("FK_PaisEmissorDoc"), DataNascimento = ee.GetColumnValue<DateTime>("DataNascimento"),
                Sexo = ee.GetColumnValue<string>("Sexo"), Fk_Nacionalidade = ee.GetColumnValue<int>("FK_Nacionalidade"),
                Fk_Naturalidade = ee.GetColumnValue<int>("FK_Naturalidade"), Email = ee.GetColumnValue<string>("EMAIL")
            };
        }

        /// <summary>Writes into the record the values that differ from it (an empty value stays NULL) and saves it.</summary>
        internal void GravarEm<T>(ActiveRecord<T> ee, string colunaTipoDoc, string by) where T : ActiveRecord<T>, new()
        {
            // PK_EncarregadoEducacao and Tipo are not written, so GravarEm leaves the record's key
            // and guardian type as they are.
            Mudar(ee, "Nome", Nome); Mudar(ee, "NIF", Nif); Mudar(ee, "Niss", Niss); Mudar(ee, colunaTipoDoc, IdTipoDoc);
            Mudar(ee, "DocIdent", DocIdent); Mudar(ee, "Residencia", Residencia); Mudar(ee, "FK_CodigoPostal", Fk_CodigoPostal);
            Mudar(ee, "Sns", Sns); Mudar(ee, "FK_PaisEmissorDoc", Fk_PaisEmissorDoc); Mudar(ee, "DataNascimento", DataNascimento);
            Mudar(ee, "Sexo", Sexo); Mudar(ee, "FK_Nacionalidade", Fk_Nacionalidade); Mudar(ee, "FK_Naturalidade", Fk_Naturalidade);
            Mudar(ee, "EMAIL", Email);
            // The by string is passed to Save as the user recorded for the change.
            ee.Save(by);
        }

        private static void Mudar<T, TValor>(ActiveRecord<T> ee, string coluna, TValor valor) where T : ActiveRecord<T>, new()
        {
            // Reads the column as the DTO field's type and compares the two with object.Equals;
            // e.g. a stored NIF of 123456789 and a Nif of 123456789 leave the column untouched.
            if (!Equals(ee.GetColumnValue<TValor>(coluna), valor))
            {
                ee.SetColumnValue(coluna, valor);
            }
        }
    }
}
