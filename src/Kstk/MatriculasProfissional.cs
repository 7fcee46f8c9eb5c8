/*
 * Loads one school year of enrolments from the InovarPlus database as a DataTable whose columns
 * are named by Constants, and keeps the student and guardian keys of each row. GetDatatable checks
 * the connection, runs the query built by GetSQL, parses keys from the rows into the two public
 * lists, and then passes the table through Config.DataTransformer when one is set. The lists are
 * refilled on every call that returns rows. A call that returns no rows leaves them as they were.
 */
using InovarMais.Core.Extensions.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Integrations.Kstk
{
    public class MatriculasProfissional
    {
        /// <summary>
        /// Numeric student keys, one per returned row, in the row order from before the transformer
        /// runs; a key that does not parse is stored as 0.
        /// </summary>
        public List<int> lPkAlunos = new List<int>();
        /// <summary>
        /// Guardian keys read from ERPPK_EE after the PROF_ prefix is stripped, parallel to
        /// lPkAlunos by index; an empty or non-numeric value is stored as 0.
        /// </summary>
        public List<int> lPKEE = new List<int>();

        public DataTable GetDatatable(int anoLetivo)
        {
            // Returns null instead of an empty table when InovarPlus cannot be reached, so callers
            // must test for null as well as for zero rows.
            if (!InovarMais.Core.SQL.CanConnectTo(InovarMais.Core.Shared.BdItem.InovarPlus)) return null;

            // The current school year is taken to start in September: months 9 to 12 give the
            // calendar year, and months 1 to 8 give the year before. GetSQL compares it with
            // anoLetivo so that results for the year still running come out as N/A.
            int anoLetivoAtual = DateTime.Now.Month > 8 ? DateTime.Now.Year : DateTime.Now.Year - 1;
            DataTable dt = InovarMais.Core.SQL.Q(InovarMais.Core.Shared.BdItem.InovarPlus, GetSQL(anoLetivo, anoLetivoAtual), InovarMais.Core.SQL.EmptyParam);

            // An empty result returns before the lists are cleared and before the transformer
            // runs.
            if (dt.Rows.Count == 0) return dt;

            lPkAlunos.Clear();
            lPKEE.Clear();
            foreach (DataRow dr in dt.Rows)
            {
                int pk = 0;
                // ERPPK_ALUNO comes from m.FK_Aluno with no prefix, so the Replace changes nothing
                // there; TryParse leaves pk at 0 when parsing fails.
                int.TryParse(dr["ERPPK_ALUNO"].ToString().Replace("PROF_", ""), out pk);
                lPkAlunos.Add(pk);

                int.TryParse(dr["ERPPK_EE"].ToString().Replace("PROF_", ""), out pk);
                lPKEE.Add(pk);
            }

            // The transformer may replace or reshape the table, so the lists describe the rows as
            // queried, not as returned.
            if (Config.DataTransformer != null)
                dt = Config.DataTransformer.Invoke(dt, Argumentos.Matriculas);

            return dt;
        }

        /// <summary>
        /// Builds the query with anoLetivo inlined and database-qualified names, so InovarPlus and
        /// I9Global tables join in one statement. The LMS and LMT subqueries keep, per enrolment,
        /// the lowest situation id and the lowest shift offer among lines whose situation is not 5.
        /// As a result each enrolment joins once, and an enrolment that has only such lines is
        /// dropped by the inner joins.
        /// </summary>
        public string GetSQL(int anoLetivo, int anoLetivoAtual)
        {
            string DataBase = InovarMais.Core.SQL.GetBdName(InovarMais.Core.Shared.BdItem.InovarPlus) + ".dbo.";
            string DataBaseI9Global = InovarMais.Core.SQL.GetBdName(InovarMais.Core.Shared.BdItem.I9Global) + ".dbo.";

            // Result: an averbamento wins; otherwise the current year gives N/A, year id 16 gives
            // Concluiu and any other year gives Transita, so only a null FK_Ano reaches the ELSE.
            // ESCGlobal is the first D_ESCOLA row joined onto every row, with the school as
            // fallback. CICLO runs from AnoLectivo+14-FK_Ano to AnoLectivo+17-FK_Ano, so FK_Ano 15
            // in year A gives A-1 to A+2. Yes/no flags map 1 to S and null or anything else to N.
            return $@"
select distinct 
    'PROF_' + cast(m.pk_matricula as varchar) {Constants.ERPPK_MATRICULA}, 
    m.FK_Aluno {Constants.ERPPK_ALUNO}, 
    t.AnoLectivo {Constants.ANO_LECTIVO_MATRICULA}, 
    s.Abreviatura {Constants.COD_STATUS_MATRICULA}, 
    s.Descricao {Constants.NOME_STATUS_MATRICULA}, 
    m.DataMatricula {Constants.DATA_STATUS_MATRICULA}, 
    '' {Constants.COD_RESULTADO_MATRICULA}, 
    CASE WHEN averb.Averbamento IS NOT NULL THEN averb.Averbamento 
    WHEN {anoLetivo} = {anoLetivoAtual} then 'N/A' 
	When t.FK_Ano  = 16 THEN 'Concluiu' 
	WHEN t.FK_Ano  <> 16 THEN  'Transita'
    ELSE 'N/A' END as {Constants.NOME_RESULTADO_MATRICULA},
    '' {Constants.DATA_RESULTADO_MATRICULA}, 
    isnull(ESCGlobal.{Constants.CodigoEscola}, ESC.{Constants.CodigoEscola}) {Constants.COD_AGRUPAMENTO}, 
    isnull(ESCGlobal.NomeEscola, ESC.NomeEscola) {Constants.NOME_AGRUPAMENTO}, 
    ESC.{Constants.CodigoEscola} {Constants.COD_ESCOLA}, 
    ESC.NomeEscola {Constants.NOME_ESCOLA},  
    'PROF_' + cast(t.PK_Turma as varchar) {Constants.COD_TURMA}, 
    cast(anEsc.designacao as varchar) + 'º Ano ' + cast(t.Designacao as varchar) {Constants.NOME_TURMA}, 
    anesc.PK_NomeAnoEscolar {Constants.COD_NIVEL_ESCOLAR}, 
    anesc.Designacao {Constants.NOME_NIVEL_ESCOLAR}, 
    C.FK_NivelEnsino {Constants.COD_NIVEL_ESCOLAR_GRUPO}, 
    case anEsc.FK_NivelEnsino WHEN 5 THEN 'SEC' ELSE cast(anEsc.FK_NivelEnsino as varchar) + 'º Ciclo' END {Constants.NOME_NIVEL_ESCOLAR_GRUPO}, 
    'PROF_' + cast(c.PK_Curso as varchar) {Constants.COD_CURSO}, 
    c.Nome {Constants.NOME_CURSO}, 
    isnull(M.EscalaoAse, '--') {Constants.COD_ASE}, 
    isnull(M.EscalaoAse, '--') {Constants.NOME_ASE}, 
    '' {Constants.DATA_INICIO_ASE}, '' {Constants.VALOR_RENDIMENTO}, '' {Constants.VALOR_HABITACAO}, '' {Constants.VALOR_DESPESAS_SAUDE}, 
    i.NElementosAgregado {Constants.NR_PESSOAS_AGREGADO}, 
    'N' {Constants.TEM_ENSINO_ARTICULADO}, 
    CASE ISNULL(m.TemComputador, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_COMPUTADOR}, 
    CASE ISNULL(m.TemInternet, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_INTERNET}, 
    CASE ISNULL(m.UsaTransporte, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_TRANSPORTE_ESCOLAR}, 
    CASE ISNULL(m.AutorizaSairLivre, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_SAIDA_LIVRE}, 
    CASE ISNULL(m.AutorizaSairAlmoco, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_SAIDA_ALMOCO}, 
    CASE ISNULL(m.AutorizaSairTempo, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_SAIDA_ULT_TEMPO}, 
    'PROF_' + cast(m.EncarregadoEducacao as varchar) {Constants.ERPPK_EE},
	CASE ISNULL(m.AlunoComNEE, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.NEE}, 
	CASE ISNULL(m.AlunoCEI, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.CEI},
	m.NumeroOrdemTurma {Constants.NUMERO_NA_TURMA},
    cast(Anolectivo + (14 - FK_Ano) as varchar) + '-' + cast(Anolectivo + (17 - FK_Ano) as varchar) {Constants.CICLO},
CASE ISNULL(m.CodigoMISI_Nee, 0) WHEN 1 THEN 'S' WHEN 2 THEN 'N/A' ELSE 'N' END {Constants.REDUZ_TURMA},
'N' as {Constants.TURMA_PIEF}
    from {DataBase}M_Matricula M 
    join (select FK_Matricula, min(FK_SituacaoMatricula) FK_SituacaoMatricula
        from {DataBase}M_LinhaMatricula
        where FK_SituacaoMatricula <> 5
        group by FK_Matricula) LMS on LMS.FK_Matricula = PK_Matricula
    join (select FK_Matricula, min(Fk_OfertaTurno) Fk_OfertaTurno
        from {DataBase}M_LinhaMatricula
        where FK_SituacaoMatricula <> 5
        group by FK_Matricula) LMT on LMT.FK_Matricula = PK_Matricula
    left join {DataBase}D_Averbamento averb on pk_averbamento = M.fk_averbamento
    join {DataBase}M_OfertaTurno on PK_OfertaTurno = LMT.FK_OfertaTurno
    join {DataBase}M_OfertaCurricular on PK_OfertaCurricular = FK_OfertaCurricular 
    join {DataBase}M_Turma T on PK_Turma = FK_Turma 
    join {DataBase}C_DistribuicaoCurricular on PK_DistribuicaoCurricular = FK_DistribuicaoCurricular 
    join {DataBase}C_MatrizCurricular on PK_MatrizCurricular = FK_MatrizCurricular 
    join {DataBase}C_Curso C on PK_Curso = FK_Curso 
    join {DataBase}D_SituacaoMatricula s on PK_SituacaoMatricula = LMS.FK_SituacaoMatricula
    join {DataBaseI9Global}I_IdentAluno I on PK_IdentAluno = m.FK_Aluno 
    join {DataBase}D_NomeAnoEscolar anEsc on anEsc.PK_NomeAnoEscolar = t.FK_Ano 
    join {DataBaseI9Global}D_EscolasAgrupamento {Constants.ESC} on T.FK_EscolaAgrupamento = PK_EscolaAgrupamento
    join (select top 1 * from {DataBaseI9Global}D_ESCOLA) AS {Constants.ESCGlobal} ON 1 = 1 
where t.AnoLectivo = {anoLetivo}";
        }
    }
}
