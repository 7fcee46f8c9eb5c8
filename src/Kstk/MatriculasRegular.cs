/*
 * Loads one school year of regular enrolments from the I9 database and fills in a result code, a
 * result description and a PIEF flag for each row, in C#. GetDatatable runs the query from GetSQL
 * and fetches the PIEF class ids through GetIdsTurmasPIEF. It then rewrites each row and records
 * the student and guardian keys in two public lists, in row order. The optional
 * Config.DataTransformer runs last. The lists are cleared only when the query returns rows.
 */
using InovarMais.Core.Extensions.Data;
using System;
using System.Collections.Generic;
using System.Data;

namespace galnevex.Integrations.Kstk
{
    public class MatriculasRegular
    {
        /// <summary>
        /// Numeric student keys, one per row, in the order of the query result; a key that does not
        /// parse is stored as 0.
        /// </summary>
        public List<int> lPkAlunos;
        /// <summary>
        /// Guardian keys with the REG_ prefix removed, parallel to lPkAlunos by index; an empty or
        /// non-numeric value is stored as 0.
        /// </summary>
        public List<int> lPKEE;

        public MatriculasRegular()
        {
            lPkAlunos = new List<int>();
            lPKEE = new List<int>();
        }

        public DataTable GetDatatable(int anoLetivo)
        {
            // No connection check is made here, unlike the professional variant, so this method
            // never returns null itself.
            DataTable dt = InovarMais.Core.SQL.Q(InovarMais.Core.Shared.BdItem.I9, GetSQL(anoLetivo), InovarMais.Core.SQL.EmptyParam);
            

            // An empty result skips the PIEF lookup, keeps the lists from the previous call and
            // bypasses the transformer.
            if (dt.Rows.Count == 0) return dt;

            // Fetched once per call and then tested against every row.
            List<int> lTurmasPIEF = GetIdsTurmasPIEF(anoLetivo);

            lPkAlunos.Clear();
            lPKEE.Clear();

            // The loop overwrites these query columns, so they are made writable and given a
            // 50-character limit to hold the code and description produced by CalculaSituacao.
            dt.Columns[Constants.COD_RESULTADO_MATRICULA].ReadOnly = false;
            dt.Columns[Constants.NOME_RESULTADO_MATRICULA].ReadOnly = false;
            dt.Columns[Constants.COD_RESULTADO_MATRICULA].MaxLength = 50;
            dt.Columns[Constants.NOME_RESULTADO_MATRICULA].MaxLength = 50;
            dt.Columns[Constants.TURMA_PIEF].ReadOnly = false;

            foreach (DataRow dr in dt.Rows)
            {
                int nivel = 0;
                // m.fk_nivel feeds this value; a null or non-numeric level becomes 0.
                int.TryParse(dr[Constants.COD_NIVEL_ESCOLAR_GRUPO].ToString(), out nivel);

                string resultado = dr[Constants.NOME_RESULTADO_MATRICULA].ToString().Trim();

                // The SQL already yields N/A when both sources are empty, but a value made only of
                // spaces reaches here empty after Trim.
                if (string.IsNullOrEmpty(resultado))
                    resultado = "N/A";

                // The Situacao returned replaces both result columns, so the raw text from the
                // query does not survive in the table.
                Situacao s = Utils.CalculaSituacao(resultado, nivel);

                dr[Constants.COD_RESULTADO_MATRICULA] = s.Codigo;
                dr[Constants.NOME_RESULTADO_MATRICULA] = s.Descricao;

                int pk = 0;
                // ERPPK_ALUNO is m.FK_Aluno without a prefix, so the Replace has no effect; only
                // ERPPK_EE carries REG_.
                int.TryParse(dr[Constants.ERPPK_ALUNO].ToString().Replace("REG_", ""), out pk);
                lPkAlunos.Add(pk);

                int.TryParse(dr[Constants.ERPPK_EE].ToString().Replace("REG_", ""), out pk);
                lPKEE.Add(pk);

                // The per-row parse is skipped entirely when the year has no PIEF classes, and
                // every row keeps the N from the query.
                if (lTurmasPIEF.Count > 0)
                {
                    int pkTurma = 0;
                    // COD_TURMA is built as REG_ plus the class key, so REG_42 parses to 42 and
                    // the row is marked S when 42 is in the PIEF list.
                    if (int.TryParse(dr[Constants.COD_TURMA].ToString().Replace("REG_", ""), out pkTurma) && lTurmasPIEF.Contains(pkTurma))
                        dr[Constants.TURMA_PIEF] = "S";
                }
            }

            // The transformer receives the rewritten rows and may return a different table.
            if (Config.DataTransformer != null)
                dt = Config.DataTransformer.Invoke(dt, Argumentos.Matriculas);

            return dt;
        }

        public List<int> GetIdsTurmasPIEF(int anoLetivo)
        {
            // The year is passed as a parameter, and the LIKE pattern searches the dadosextra text
            // of each class for the PIEF marker.
            string sql = "Select Pk_Turma from M_Turma Where AnoLectivo = @anoL and dadosextra like '%TurmaPIEF\\\":true%'";
            return InovarMais.Core.SQL.Q(InovarMais.Core.Shared.BdItem.I9, sql, InovarMais.Core.SQL.Parameter("anoL", anoLetivo)).ColumnAsList();
        }

        /// <summary>
        /// Builds the query text with anoLetivo inlined. Tables are qualified with the I9, I9Global
        /// and Regular database names so that one statement can join across all three.
        /// </summary>
        public string GetSQL(int anoLetivo)
        {
            string DataBase = InovarMais.Core.SQL.GetBdName(InovarMais.Core.Shared.BdItem.I9) + ".dbo.";
            string DataBaseI9Global = InovarMais.Core.SQL.GetBdName(InovarMais.Core.Shared.BdItem.I9Global) + ".dbo.";
            string DataBaseRegular = InovarMais.Core.SQL.GetBdName(InovarMais.Core.Shared.BdItem.Regular) + ".dbo.";

            // DATA_STATUS falls back from the situation date to the enrolment date, both converted
            // with style 102. The result text prefers TransitaExtenso, then AM.Avaliacao, then
            // N/A. Group code and name come from the MISI agrupamento, with the MISI school as
            // fallback. M_LinhaMatricula is joined directly, so an enrolment with several lines
            // gives one row per line unless DISTINCT collapses them. TURMA_PIEF starts as N and
            // COD_RESULTADO as empty for GetDatatable to fill.
            return $@"
select distinct 
    'REG_' + cast(m.pk_matricula as varchar) {Constants.ERPPK_MATRICULA}, 
    m.FK_Aluno {Constants.ERPPK_ALUNO}, 
    t.AnoLectivo {Constants.ANO_LECTIVO_MATRICULA}, 
    s.Abreviatura {Constants.COD_STATUS_MATRICULA}, 
    s.Descricao {Constants.NOME_STATUS_MATRICULA}, 
    ISNULL(convert(datetime,m.DataSituacaoDaMatricula, 102), convert(datetime,m.DataMatricula,102)) '{Constants.DATA_STATUS_MATRICULA}', 
    '' '{Constants.COD_RESULTADO_MATRICULA}', 
    case when (TransitaExtenso is null or TransitaExtenso ='') then 
	case when (AM.Avaliacao is null or AM.Avaliacao ='') then 'N/A' Else Am.avaliacao end 
	else TransitaExtenso end as {Constants.NOME_RESULTADO_MATRICULA},
    '' {Constants.DATA_RESULTADO_MATRICULA}, 
    isnull(agrpMisi.Cod_Agrupamento, escMisi.Cod_Escola) {Constants.COD_AGRUPAMENTO}, 
    isnull(agrpMisi.Nome_Agrupamento, escMisi.Nome) {Constants.NOME_AGRUPAMENTO}, 
    escMisi.Cod_Escola {Constants.COD_ESCOLA}, 
    escMisi.Nome {Constants.NOME_ESCOLA}, 
    'REG_' + cast(t.PK_Turma as varchar) {Constants.COD_TURMA}, 
    anesc.NomeAbreviadoParaTurma + ' ' + t.Designacao collate database_default {Constants.NOME_TURMA}, 
    anesc.PK_NomeAnoEscolar {Constants.COD_NIVEL_ESCOLAR}, 
    anesc.Designacao {Constants.NOME_NIVEL_ESCOLAR}, 
    m.fk_nivel {Constants.COD_NIVEL_ESCOLAR_GRUPO}, 
    case anEsc.FK_NivelEnsino WHEN 5 THEN 'SEC' ELSE anEsc.NomeExtensoParaTurma END {Constants.NOME_NIVEL_ESCOLAR_GRUPO}, 
    'REG_' + cast(c.PK_Curso as varchar) {Constants.COD_CURSO}, 
    c.Nome + ' ' + c.DecretoLei {Constants.NOME_CURSO}, 
    isnull(M.EscalaoAse, '--') {Constants.COD_ASE}, 
    isnull(M.EscalaoAse, '--') {Constants.NOME_ASE}, 
    '' {Constants.DATA_INICIO_ASE}, '' {Constants.VALOR_RENDIMENTO}, '' {Constants.VALOR_HABITACAO}, '' {Constants.VALOR_DESPESAS_SAUDE}, 
    i.NElementosAgregado {Constants.NR_PESSOAS_AGREGADO}, 
    CASE ISNULL(m.AlunoComEnsinoArticulado, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_ENSINO_ARTICULADO}, 
    CASE ISNULL(m.TemComputador, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_COMPUTADOR}, 
    CASE ISNULL(m.TemInternet, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_INTERNET}, 
    CASE ISNULL(m.UsaTransporte, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_TRANSPORTE_ESCOLAR}, 
    CASE ISNULL(m.AutorizaSairLivre, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_SAIDA_LIVRE}, 
    CASE ISNULL(m.AutorizaSairAlmoco, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_SAIDA_ALMOCO}, 
    CASE ISNULL(m.AutorizaSairTempo, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.TEM_SAIDA_ULT_TEMPO}, 
    'REG_' + cast(m.FK_EncarregadoEducacao as varchar) {Constants.ERPPK_EE},
	CASE ISNULL(m.AlunoComNEE, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.NEE}, 
	CASE ISNULL(m.CEI, 0) WHEN 1 THEN 'S' ELSE 'N' END {Constants.CEI},
	m.NumeroOrdemTurma {Constants.NUMERO_NA_TURMA},
    'N/A' {Constants.CICLO},
    CASE ISNULL(m.ReduzTurma, 0) WHEN 1 THEN 'S' WHEN 2 THEN 'N/A' ELSE 'N' END {Constants.REDUZ_TURMA},
    'N' as {Constants.TURMA_PIEF}
from {DataBase}M_Matricula M 
    join {DataBase}m_turma t on PK_Turma = FK_Turma 
    join {DataBaseRegular}[SituacaoMatricula] s on FK_SituacaoDaMatricula = PK_SituacaoMatricula 
    join {DataBaseI9Global}D_EscolasAgrupamento escAgrp on PK_EscolaAgrupamento = T.FK_Escola 
    left join {DataBaseRegular}Escolas_MISI escMisi on escMisi.Cod_Escola = escAgrp.CodigoEscolaMISI 
    left join {DataBaseRegular}Agrupamentos_MISI agrpMisi on agrpMisi.Cod_Agrupamento = escMisi.Agrup_ID 
    join {DataBaseI9Global}D_NomeAnoEscolar anEsc on anEsc.PK_NomeAnoEscolar = M.FK_AnoNaTurma 
    join {DataBase}M_LinhaMatricula on PK_Matricula = FK_Matricula 
    join {DataBase}M_OfertaTurno on PK_OfertaTurno = FK_OfertaTurno 
    join {DataBase}M_OfertaCurricular on PK_OfertaCurricular = FK_OfertaCurricular 
    join {DataBase}C_MatrizCurricular on PK_MatrizCurricular = FK_MatrizCurricular 
    join {DataBase}C_Curso c on PK_Curso = FK_Curso 
    join {DataBaseI9Global}I_IdentAluno I on PK_IdentAluno = m.FK_Aluno
    left join {DataBase}M_AvaliacaoMatriculaTurma AMT on AMT.FK_Matricula = m.PK_Matricula AND AMT.FK_Turma = m.FK_Turma
    left join {DataBase}D_AvaliacaoMatricula AM on AM.PK_AvaliacaoMatricula = AMT.FK_AvaliacaoMatricula
where t.AnoLectivo = {anoLetivo} ";
        }
    }
}
