/*
 * Builds the same guardian table as the regular version, but from the professional database, so
 * both can be merged into one CSV with identical columns. The constructor fixes the key list.
 * GetDatatable first checks that the professional database is reachable and returns null if it is
 * not. Otherwise it runs GetSQL and applies the shared Config.DataTransformer under the same table
 * label.
 */
using InovarDal;
using InovarMais.Core;
using InovarMais.Core.Shared;
using System.Collections.Generic;
using System.Data;

namespace galnevex.Integrations.Kstk
{
    public class EncarregadosEducacaoPro
    {
        string strIds { get; set; }

        public EncarregadosEducacaoPro(List<int> lPKEE)
        {
            strIds = Utils.BuildIn(lPKEE);
        }

        public DataTable GetDatatable()
        {
            // When the professional database cannot be reached, no query is run and the caller
            // receives null rather than an empty table.
            if( !SQL.CanConnectTo( BdItem.Professional ) )
                return null;

            var dt = SQL.Q( BdItem.Professional, GetSQL(), SQL.EmptyParam );

            if( Config.DataTransformer != null )
                dt = Config.DataTransformer( dt, "EE" );

            return dt;
        }
        string GetSQL()
        {
            // Only the general database is qualified; D_EncarregadoEducacao and D_ParentescoMISI
            // are unqualified and resolve in the professional database the query runs on.
            string strBDGeral = SQL.GetBdName( BdItem.Geral ) + ".dbo.";

            // The column list and aliases must stay in step with EncarregadosEducacao.GetSQL,
            // since both tables feed the same CSV. The PROF_ prefix keeps keys from the two
            // sources from colliding.
            return $@"
SELECT  
    'PROF_' + cast(PK_EncarregadoEducacao as varchar) 'ERPPK_EE',
    Nome 'NOME_EE', 
    NIF 'NIF_EE', 
    p.Parentesco 'PARENTESCO_EE', 
    CASE Tipo WHEN 1 THEN 'M' WHEN 2 THEN 'F' WHEN 3 THEN 'M' WHEN 4 THEN 'F' WHEN 5 THEN  'M' WHEN 6 THEN 'F' WHEN 7 THEN 'M' WHEN 8 THEN 'F' WHEN 9 THEN '' WHEN 14 THEN 'M' WHEN 15 THEN 'F' END 'SEXO_EE', 
    '' 'DATA_NASC_EE', 
    FK_Naturalidade 'NATURALIDADE_COD_PAIS_EE', 
    N.Nacionalidade 'NATURALIDADE_NOME_PAIS_EE', 
    Residencia 'MORADA_EE', 
    CP.Codigo + '-' + ISNULL(CP.CP3,'000')  'MORADA_CPOSTAL_EE', 
    CP.Localidade 'MORADA_CPOSTAL_DESC_EE', 
    '' 'MORADA_COD_PAIS_EE', 
    '' 'MORADA_NOME_PAIS_EE',
    EMAIL 'MAIL_EE', 
    Telefone 'TELEFONE_EE', 
    isnull(FK_FormacaoProfissional, 99999) 'COD_FORM_ACADEMICA_EE', 
    isnull(FA.FormacaoAcademica, 'SEM DADOS') 'NOME_FORM_ACADEMICA_EE', 
    isnull(FK_Profissao, 999999) 'COD_EMPREGO_EE', 
    isnull(PF.Profissao,'SEM DADOS') 'NOME_EMPREGO_EE', 
    isnull(PC.CodClasseProf, 99999) 'COD_AREA_PROFISSIONAL_EE', 
    isnull(PC.Classe_Profissao, 'SEM DADOS') 'NOME_AREA_PROFISSIONAL_EE', 
    isnull(SE.CodSitEmp, 99999) 'COD_STATUS_EMPREGO_EE', 
    isnull(SE.SituacaoEmp, 'SEM DADOS') 'NOME_STATUS_EMPREGO_EE', 
    N.Sigla 'NATURALIDADE_SIGLA_PAIS_EE'
FROM D_EncarregadoEducacao  
    LEFT JOIN D_ParentescoMISI P on P.ID = Tipo 
    LEFT JOIN {strBDGeral}Nacionalidade_MISI N ON PK_NacionalidadeMISI = FK_Naturalidade 
    LEFT JOIN {strBDGeral}T_CODIGOS_POSTAIS CP ON cp.ID = FK_CodigoPostal 
    LEFT JOIN {strBDGeral}FormacaoAcademica_MISI FA ON FA.PK_FormacaoAcademicaMISI  = FK_FormacaoProfissional 
    LEFT JOIN {strBDGeral}Profissao_MISI PF ON PF.PK_ProfissaoMISI = FK_Profissao 
    LEFT JOIN {strBDGeral}ClasseProfissao_MISI PC ON PC.PK_ClasseProfissaoMISI = PF.Classe_id 
    LEFT JOIN {strBDGeral}SituacaoEmprego_MISI SE ON SE.PK_SituacaoEmpregoMISI = FK_SituacaoEmprego 
WHERE PK_EncarregadoEducacao IN {this.strIds}";
        }
    }
}
