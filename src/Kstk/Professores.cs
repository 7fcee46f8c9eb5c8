/*
 * Produces the teachers table for Kstk exports. The constructor resolves the database name
 * prefixes for Identificadores and Pessoal. It sets temPessoal only when the Pessoal database is
 * reachable and its pessoal table has rows. With Pessoal, GetDatatable joins teacher identifiers
 * to Pessoal records and fills the academic-qualification columns by ranking each person's
 * habilitações through CalculaHabilitacao. Without it, GetDatatable returns identifiers and
 * teaching groups with blank personal fields. In both cases the PK_Pessoal link column is dropped,
 * and Config.DataTransformer, when set, is applied last under the name "Professores".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using InovarMais.Core;
using galnevex.Integrations.Kstk;

namespace galnevex.Integrations.Kstk
{
    public class Professores
    {
        /// <summary>
        /// Prefixes in the form "&lt;db&gt;.dbo.", placed into the SQL text so one query can join
        /// tables across databases.
        /// </summary>
        private string dbPessoal, dbIdent;
        private bool temPessoal;
        public Professores()
        {
            dbIdent = SQL.GetBdName(InovarMais.Core.Shared.BdItem.Identificadores) + ".dbo.";
            dbPessoal = SQL.GetBdName(InovarMais.Core.Shared.BdItem.Pessoal) + ".dbo.";
            // Any connection or query error leaves temPessoal false, so GetDatatable uses the
            // identifiers-only query.
            try
            {
                if (SQL.CanConnectTo(InovarMais.Core.Shared.BdItem.Pessoal))
                {
                    temPessoal = SQL.Q(InovarMais.Core.Shared.BdItem.Pessoal, "select pk_pessoal from pessoal", SQL.EmptyParam).Rows.Count > 0;
                }
            }
            catch
            {
            }
        }

        public DataTable GetDatatable()
        {
            DataTable resultado;
            if (temPessoal)
            {
                resultado = SQL.Q(InovarMais.Core.Shared.BdItem.Pessoal, this.GetSQLDadosDocente(), SQL.EmptyParam);
                DataTable dtHabilitacoes = SQL.Q(InovarMais.Core.Shared.BdItem.Pessoal, this.GetSQLDadosDocenteHabilitacoes(), SQL.EmptyParam);
                // These columns come from '' literals in the query, so they are made writable and
                // given room for up to 6 and 100 characters before the codes and names are written
                // below.
                resultado.Columns["COD_FORM_ACADEMICA_PROF"].ReadOnly = false;
                resultado.Columns["COD_FORM_ACADEMICA_PROF"].MaxLength = 6;
                resultado.Columns["NOME_FORM_ACADEMICA_PROF"].ReadOnly = false;
                resultado.Columns["NOME_FORM_ACADEMICA_PROF"].MaxLength = 100;
                foreach (DataRow linha in resultado.Rows)
                {
                    var pk_pes = linha["PK_Pessoal"];
                    // Filters the habilitações already loaded in memory by this row's PK_Pessoal.
                    // Teachers with no matches keep the empty strings.
                    var linhasHabilitacoes = dtHabilitacoes.Select("FK_Pessoal = " + pk_pes);
                    if(linhasHabilitacoes.Length > 0)
                    {
                        var habilitacao = this.CalculaHabilitacao(linha, linhasHabilitacoes);
                        linha["COD_FORM_ACADEMICA_PROF"] = habilitacao.Item1;
                        linha["NOME_FORM_ACADEMICA_PROF"] = habilitacao.Item2;
                    }


                }
            }
            else
            {
                resultado = SQL.Q(InovarMais.Core.Shared.BdItem.Identificadores, this.GetSQLDadosDocenteSemPessoal(), SQL.EmptyParam);
            }

            // Both queries select a PK_Pessoal column (blank in the fallback query), so this
            // removal always finds the column. It is only needed to link habilitações and is not
            // exported.
            resultado.Columns.Remove("PK_Pessoal");
            if (Config.DataTransformer != null)
            {
                resultado = Config.DataTransformer(resultado, "Professores");
            }
            return resultado;
        }


        /// <summary>
        /// Groups of Habilitacao codes that report as one level. For example, codes 4, 14, 15 and
        /// 16 all report as "4"/"Mestrado".
        /// </summary>
        static List<int> Doutoramento = new List<int>() { 5 };
        static List<int> Mestrado = new List<int>() { 4, 14, 15, 16 };
        static List<int> Pos = new List<int>() { 3 };
        static List<int> Licenciatura = new List<int>() { 1, 17, 18, 19 };
        static List<int> Bacharelato = new List<int>() { 2, 20, 21, 22 };
        /// <summary>
        /// Picks the highest level in a fixed order: Doutoramento, Mestrado, Pós, Licenciatura,
        /// Bacharelato, then the single codes 6–11, 13 and 23–25, and otherwise "12"/"Outra".
        /// Example: habilitações {17, 9}. Code 17 is in the Licenciatura group, so ("1",
        /// "Licenciatura") is returned before code 9 is checked. linhaPessoal is not read.
        /// </summary>
        Tuple<string, string> CalculaHabilitacao(DataRow linhaPessoal, DataRow[] hab)
        {
            // Field<int> requires a non-null integer Habilitacao value; a DBNull value throws.
            var lhab = hab.Select(row => row.Field<int>("Habilitacao")).ToList();



            var result = TemHabilitacao(lhab, Doutoramento, "5", "Doutoramento");
            if (result != null) return result;
            result = TemHabilitacao(lhab, Mestrado, "4", "Mestrado");
            if (result != null) return result;
            result = TemHabilitacao(lhab, Pos, "3", "Pós graducação");
            if (result != null) return result;
            result = TemHabilitacao(lhab, Licenciatura, "1", "Licenciatura");
            if (result != null) return result;
            result = TemHabilitacao(lhab, Bacharelato, "2", "Bacharelato");
            if (result != null) return result;



            // Reached only when no grouped code matched. The first code in this list that the
            // person holds wins.
            if (lhab.Contains(6)) return Tuple.Create("6", "Diploma de Estudos Superiores Especializados");
            if (lhab.Contains(7)) return Tuple.Create("7", "Magistério Primário/Educadores de Infância");
            if (lhab.Contains(8)) return Tuple.Create("8", "Secundário");
            if (lhab.Contains(9)) return Tuple.Create("9", "Básico (3º ciclo)");
            if (lhab.Contains(10)) return Tuple.Create("10", "Básico (2º ciclo)");
            if (lhab.Contains(11)) return Tuple.Create("11", " Básico (1º ciclo)");
            if (lhab.Contains(13)) return Tuple.Create("13", "Sem Habilitação");
            if (lhab.Contains(23)) return Tuple.Create("23", "Outros + Formação Complementar");
            if (lhab.Contains(24)) return Tuple.Create("24", "Curso de Estudos Superiores Especializados");
            if (lhab.Contains(25)) return Tuple.Create("25", "Curso de Promotora em Educação de Infância");
            return Tuple.Create("12", "Outra");
   
        }
        /// <summary>
        /// Returns the given code and description when lhab shares at least one code with
        /// lstCodigos. Otherwise it returns null, so the caller tries the next group.
        /// </summary>
        static Tuple<string, string> TemHabilitacao(List<int> lhab, List<int> lstCodigos, string codHab, string descrHab)
        {
            var intersect = lhab.Intersect(lstCodigos);
            if (intersect == null || intersect.Count() == 0) return null;
            return Tuple.Create(codHab, descrHab);
        }
        private string GetSQLDadosDocente()
        {
            // Teachers are matched to Pessoal by NIF equal to CF, and a non-numeric
            // NumeroContribuinte is replaced by -9999 for that match. The inner joins leave out
            // teachers with no matching Pessoal, postal code, vínculo or category row. The postal
            // code is written as Codigo-CP3, using "000" when CP3 is null.
            return $@"
select 
    PK_Professor 'ERPPK_PROF', DP.Nome 'NOME_PROF', DP.NumeroContribuinte 'NIF_PROF', 
    P.Sexo 'SEXO_PROF', CONVERT(datetime, P.DATA_NAS, 102) 'DATA_NASC_PROF', '' 'NATURALIDADE_COD_PAIS_PROF', 
    '' 'NATURALIDADE_NOME_PAIS_PROF', P.MORADA 'MORADA_PROF', CP.Codigo + '-' + ISNULL(CP.CP3, '000')  'MORADA_CPOSTAL_PROF', 
    CP.Localidade 'MORADA_CPOSTAL_DESC_PROF', '' 'MORADA_COD_PAIS_PROF', '' 'MORADA_NOME_PAIS_PROF', 
    DP.EMAIL 'MAIL_PROF', DP.Telefone 'TELEFONE_PROF', '' 'COD_FORM_ACADEMICA_PROF', 
    '' 'NOME_FORM_ACADEMICA_PROF', '' 'COD_AREA_PROFISSIONAL_PROF', '' 'NOME_AREA_PROFISSIONAL_PROF', 
    AC.PK_MEAcessos 'COD_VINCULO_PROF', AC.VinculoContinente 'NOME_VINCULO_PROF', P.DATAINIC 'DATA_INICIO_VINCULO_PROF', 
    ID_Categoria 'COD_STATUS_VINCULO_PROF', CPP.CATEGORIA 'NOME_STATUS_VINCULO_PROF',GR 'GRUPO_DOCENCIA', P.PK_Pessoal 
from {dbIdent}D_Professor DP 
join {dbPessoal}Pessoal P ON P.CF = case when isnumeric(NumeroContribuinte) = 1 then NumeroContribuinte else -9999 end 
join {dbPessoal}T_CODIGOS_POSTAIS CP ON CP.PK_CodigoPostal = P.ID_CodPostal 
    join {dbPessoal}ME_Acessos AC ON AC.PK_MEAcessos = Vinculo 
    join {dbPessoal}CategoriaProfissional CPP ON CPP.PK_CategoriaProfissional = ID_Categoria ";
        }

        private string GetSQLDadosDocenteSemPessoal()
        {
            // Column names and their order match GetSQLDadosDocente. Only the ids, name, NIF,
            // email, phone and GRUPO_DOCENCIA are filled. The join to D_ProfessorGrupo gives one
            // row per teacher per group and leaves out teachers with no group.
            return $@"
select  
    PK_Professor 'ERPPK_PROF', DP.Nome 'NOME_PROF', DP.NumeroContribuinte 'NIF_PROF',  
    '' 'SEXO_PROF', '' 'DATA_NASC_PROF', '' 'NATURALIDADE_COD_PAIS_PROF',  
    '' 'NATURALIDADE_NOME_PAIS_PROF', '' 'MORADA_PROF', ''  'MORADA_CPOSTAL_PROF', 
    '' 'MORADA_CPOSTAL_DESC_PROF', '' 'MORADA_COD_PAIS_PROF', '' 'MORADA_NOME_PAIS_PROF', 
    DP.EMAIL 'MAIL_PROF', DP.Telefone 'TELEFONE_PROF', '' 'COD_FORM_ACADEMICA_PROF', 
    '' 'NOME_FORM_ACADEMICA_PROF', '' 'COD_AREA_PROFISSIONAL_PROF', '' 'NOME_AREA_PROFISSIONAL_PROF', 
    '' 'COD_VINCULO_PROF', '' 'NOME_VINCULO_PROF', '' 'DATA_INICIO_VINCULO_PROF', 
    '' 'COD_STATUS_VINCULO_PROF', '' 'NOME_STATUS_VINCULO_PROF',DG.IdEnumGrupo 'GRUPO_DOCENCIA' , '' 'PK_Pessoal'
from {dbIdent}D_Professor DP 
	join {dbIdent}D_ProfessorGrupo DG on PK_Professor = FK_Professor";

        }
        private string GetSQLDadosDocenteHabilitacoes()
        {
            // Loads the habilitações of every person in one query, to be filtered per teacher in
            // memory. Only rows whose Habilitacao exists in ME_FormacaoAcademica are returned.
            return $@"
select FK_Pessoal, Habilitacao, FA.FormacaoAcademica  
from {dbPessoal}PessoalHabilitacoes PH 
    join {dbPessoal}ME_FormacaoAcademica FA on FA.PK_FormacaoAcademica = PH.Habilitacao 
order by FK_Pessoal";
        }
    }
}
