/*
 * Loads student identification rows for a given set of student keys and returns them as a
 * DataTable. The rows come from the professional database, and the lookup names come from the
 * recurrent database. The constructor turns the key list into the IN text once. GetDatatable then
 * runs the query built by GetSQL. When rows come back and a transformer is configured, it passes
 * the table through Config.DataTransformer under the name "Alunos".
 */
using InovarMais.Core;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

#pragma warning disable IDE1006 // Estilos de Nomenclatura

namespace galnevex.Integrations.Kstk
{
    public class Alunos
    {
        /// <summary>
        /// String de pks de alunos utilizada no IN da query do método GetSQL
        /// </summary>
        private string strIds { get; set; }

        /// <summary>
        /// Construtor da classe, necessita do list de pks
        /// </summary>
        /// <param name="lPkAlunos">Lista de pks de alunos, utilizado no IN da query</param>
        public Alunos(List<int> lPkAlunos)
        {
            // This is built once here and reused by every GetSQL call. Whatever Utils.BuildIn
            // returns is pasted directly after IN, so it has to be a valid SQL value list for the
            // query to run.
            this.strIds = Utils.BuildIn(lPkAlunos);
        }

        /// <summary>
        /// Gera a datatable contendo as informações de alunos
        /// </summary>
        /// <returns>Datatable com as informações de alunos</returns>
        public DataTable GetDatatable()
        {
            var dt = SQL.Q(BdItem.ProfissionalGeral, GetSQL(), SQL.EmptyParam);
            // An empty table is returned as is, so the transformer is only ever handed tables with
            // at least one row.
            if (dt.Rows.Count == 0)
                return dt;

            // The transformer may return a different table, and its result, not the queried one,
            // is what callers receive.
            if (Config.DataTransformer != null)
                dt = Config.DataTransformer(dt, "Alunos");

            return dt;
        }

        /// <summary>
        /// Retorna a query que busca as informações de alunos
        /// </summary>
        /// <returns>String com a query que busca as informações de alunos</returns>
        private string GetSQL()
        {
            // Table names carry the database name and dbo schema, so one query can join tables
            // from both databases while running on the ProfissionalGeral connection.
            string dbProf = SQL.GetBdName(BdItem.ProfissionalGeral) + ".dbo.";
            string dbRec = SQL.GetBdName(BdItem.RecorrenteGeral) + ".dbo.";

            // Every join is a left join, so a student with missing lookups is still returned.
            // Missing parent data fall back to 99999 (999999 for the employment codes) and 'SEM
            // DADOS'. The address has CR and LF turned into spaces and ';' into ',', which keeps
            // it on one line. The postal code is Codigo, '-' and CP3 with defaults, e.g. '4700'
            // with a null CP3 gives '4700-000'. Nacionalidade_MISI is joined twice: NAC for
            // nationality and NAT for birth country. The profession class is reached through the
            // profession's Classe_id, so with no profession there is no class either.
            return $@"
select 
    PK_IdentAluno 'ERPPK_ALUNO', 
    NumeroProcesso 'NR_ALUNO', 
    NOME 'NOME_ALUNO', 
    NFiscal 'NIF_ALUNO', 
    SEXO 'SEXO_ALUNO', 
    CONVERT(datetime, NASCIMENTO, 102) 'DATA_NASC_ALUNO', 
    ID_Nacionalidade 'NACIONALIDADE_COD_PAIS_ALUNO', 
    NAC.Nacionalidade 'NACIONALIDADE_NOME_PAIS_ALUNO', 
    ID_NaturalidadePais 'NATURALIDADE_COD_PAIS_ALUNO', 
    NAT.Nacionalidade 'NATURALIDADE_NOME_PAIS_ALUNO',
    REPLACE(REPLACE(REPLACE(RESIDENCIA, CHAR(13), ' '), CHAR(10), ' '), ';', ',') 'MORADA_ALUNO', 
    isnull(CP.Codigo,'0000') +'-' + isnull(cp.CP3, '000') 'MORADA_CPOSTAL_ALUNO', 
    CP.Localidade 'MORADA_CPOSTAL_DESC_ALUNO', 
    '' 'MORADA_COD_PAIS_ALUNO', 
    '' 'MORADA_NOME_PAIS_ALUNO', 
    EMAIL 'MAIL_ALUNO', 
    TELEFONE1 'TELEFONE_ALUNO', 
    SubsidioEntidade 'COD_SEG_SOCIAL', 
    AF.Descricao 'NOME_SEG_SOCIAL', 
    isnull(SubsidioNumero, '') 'NR_SEG_SOCIAL',
    
    isnull(Codigo_Nivel_Mae, 99999) 'COD_FORM_ACADEMICA_MAE', 
    isnull(FAM.FormacaoAcademica, 'SEM DADOS') 'NOME_FORM_ACADEMICA_MAE', 
    isnull(Codigo_Socio_Mae, 999999) 'COD_EMPREGO_MAE', 
    isnull(PFM.Profissao,'SEM DADOS') 'NOME_EMPREGO_MAE', 
    isnull(PCM.CodClasseProf, 99999) 'COD_AREA_PROFISSIONAL_MAE', 
    isnull(PCM.Classe_Profissao, 'SEM DADOS') 'NOME_AREA_PROFISSIONAL_MAE', 
    isnull(ID_SituacaoEmp_Mae, 99999) 'COD_STATUS_EMPREGO_MAE', 
    isnull(SEM.SituacaoEmp, 'SEM DADOS') 'NOME_STATUS_EMPREGO_MAE',

	isnull(Codigo_Nivel_Pai, 99999) 'COD_FORM_ACADEMICA_PAI', 
    isnull(FAP.FormacaoAcademica, 'SEM DADOS') 'NOME_FORM_ACADEMICA_PAI', 
    isnull(Codigo_Socio_Pai, 999999) 'COD_EMPREGO_PAI', 
    isnull(PFP.Profissao,'SEM DADOS') 'NOME_EMPREGO_PAI', 
    isnull(PCP.CodClasseProf, 99999) 'COD_AREA_PROFISSIONAL_PAI', 
    isnull(PCP.Classe_Profissao, 'SEM DADOS') 'NOME_AREA_PROFISSIONAL_PAI', 
    isnull(ID_SituacaoEmp_Pai, 99999) 'COD_STATUS_EMPREGO_PAI', 
    isnull(SEP.SituacaoEmp, 'SEM DADOS') 'NOME_STATUS_EMPREGO_PAI', 
    NAC.Sigla 'NACIONALIDADE_SIGLA_PAIS_ALUNO',  
    NAT.Sigla 'NATURALIDADE_SIGLA_PAIS_ALUNO'
from {dbProf}I_IdentAluno  
    left join {dbRec}Nacionalidade_MISI NAC ON NAC.PK_NacionalidadeMISI = ID_Nacionalidade 
    left join {dbRec}Nacionalidade_MISI NAT ON NAT.PK_NacionalidadeMISI = ID_NaturalidadePais
    left join {dbRec}T_CODIGOS_POSTAIS CP ON cp.ID = ID_Codigo_Postal 
    left join {dbRec}TipoAbonoFamilia AF ON AF.PK_TipoAbonoFamilia = SubsidioEntidade 
    
    left join {dbRec}FormacaoAcademica_MISI FAM ON FAM.PK_FormacaoAcademicaMISI  = Codigo_Nivel_Mae 
    left join {dbRec}Profissao_MISI PFM ON PFM.PK_ProfissaoMISI = Codigo_Socio_Mae 
    left join {dbRec}ClasseProfissao_MISI PCM ON PCM.PK_ClasseProfissaoMISI = PFM.Classe_id 
    left join {dbRec}SituacaoEmprego_MISI SEM ON SEM.PK_SituacaoEmpregoMISI = ID_SituacaoEmp_Mae 

	left join {dbRec}FormacaoAcademica_MISI FAP ON FAP.PK_FormacaoAcademicaMISI  = Codigo_Nivel_Pai 
    left join {dbRec}Profissao_MISI PFP ON PFP.PK_ProfissaoMISI = Codigo_Socio_Pai 
    left join {dbRec}ClasseProfissao_MISI PCP ON PCP.PK_ClasseProfissaoMISI = PFP.Classe_id 
    left join {dbRec}SituacaoEmprego_MISI SEP ON SEP.PK_SituacaoEmpregoMISI = ID_SituacaoEmp_Pai 

where PK_IdentAluno in {strIds}";
        }

    }
}
