/*
 * Builds per-term lesson-summary counts per class, shift and subject for regular classes and
 * attaches them to each enrolled student. It runs against the Recorrente database and reads the
 * term dates from D_AnoLectivo in the ProfissionalGeral database. GetDatatable runs the query
 * straight away, with no connection check. GetSQL is public, so the query text can also be taken
 * on its own.
 */
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;

#pragma warning disable IDE1006 // Estilos de Nomenclatura

namespace galnevex.Integrations.Kstk
{
    public class AssiduidadeRelativaRegular
    {
        public DataTable GetDatatable(int anoLetivo)
        {
            return SQL.Q(BdItem.Recorrente, GetSQL(anoLetivo), SQL.EmptyParam);
        }

        public string GetSQL(int anoLetivo)
        {
            // Both prefixes are needed: enrolment, class and summary tables are named with the
            // Recorrente database, and the year table holding the term dates with the
            // ProfissionalGeral one.
            string dbRec = SQL.GetBdName(BdItem.Recorrente) + ".dbo.";
            string dbProf = SQL.GetBdName(BdItem.ProfissionalGeral) + ".dbo.";

            // The curricular offer points straight at the matrix, with no distribution table in
            // between. The class row TM is found through the enrolment's FK_Turma. Codes are
            // prefixed 'REG_', so class 12 becomes 'REG_12' and cannot clash with 'PROF_12'. Term
            // 1 counts summaries up to AN.P1DataFim with no lower bound. Terms 2 and 3 count
            // between their start and end dates, inclusive. A shift with no summary in a term
            // yields no row for that term, because PS is an inner join. UNION ALL keeps all three
            // blocks, each tagged by PeriodoLetivo.
            return $@"
SELECT DISTINCT M.FK_Aluno 'ERPPK_ALUNO', 'REG_' + CAST(OC.FK_Turma AS VARCHAR) 'COD_TURMA', 'REG_' + cast(MC.FK_Disciplina as varchar) 'COD_DISCIPLINA', OT.Numero 'Turno', tm.AnoLectivo, PS.Total 'AulasDadas', '1P' 'PeriodoLetivo' 
FROM {dbRec}M_Matricula M 
    JOIN {dbRec}M_LinhaMatricula LM ON M.PK_Matricula = LM.FK_Matricula 
    JOIN {dbRec}M_OfertaTurno OT ON OT.PK_OfertaTurno = LM.FK_OfertaTurno 
    JOIN {dbRec}M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular 
    JOIN {dbRec}C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular 
    JOIN M_Turma TM ON TM.PK_Turma = M.FK_Turma
    JOIN (
        SELECT FK_OfertaTurno, FK_Turma, FK_Disciplina, COUNT(PK_ProfessorSumario) Total 
        FROM {dbRec}P_ProfessorSumario PS 
            JOIN {dbRec}M_Turma T ON T.PK_Turma = PS.FK_Turma 
            JOIN {dbProf}D_AnoLectivo AN on AN.Ano = T.AnoLectivo
        WHERE T.AnoLectivo = {anoLetivo} AND PS.DataSumario <= AN.P1DataFim
        GROUP BY FK_Turma, FK_OfertaTurno, FK_Disciplina) as PS 
    ON PS.FK_Disciplina = MC.FK_Disciplina and ps.FK_Turma = OC.FK_Turma and ps.FK_OfertaTurno = OT.PK_OfertaTurno 

UNION ALL

SELECT DISTINCT M.FK_Aluno 'ERPPK_ALUNO', 'REG_' + CAST(OC.FK_Turma AS VARCHAR) 'COD_TURMA', 'REG_' + cast(MC.FK_Disciplina as varchar) 'COD_DISCIPLINA', OT.Numero 'Turno', tm.AnoLectivo, PS.Total 'AulasDadas', '2P' 'PeriodoLetivo' 
FROM {dbRec}M_Matricula M 
    JOIN {dbRec}M_LinhaMatricula LM ON M.PK_Matricula = LM.FK_Matricula 
    JOIN {dbRec}M_OfertaTurno OT ON OT.PK_OfertaTurno = LM.FK_OfertaTurno 
    JOIN {dbRec}M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular 
    JOIN {dbRec}C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular 
    JOIN M_Turma TM ON TM.PK_Turma = M.FK_Turma
    JOIN (
        SELECT FK_OfertaTurno, FK_Turma, FK_Disciplina, COUNT(PK_ProfessorSumario) Total 
        FROM {dbRec}P_ProfessorSumario PS 
            JOIN {dbRec}M_Turma T ON T.PK_Turma = PS.FK_Turma 
            JOIN {dbProf}D_AnoLectivo AN on AN.Ano = T.AnoLectivo
        WHERE T.AnoLectivo = {anoLetivo} AND (PS.DataSumario >= AN.P2DataInicio AND PS.DataSumario <= AN.P2DataFim)
        GROUP BY FK_Turma, FK_OfertaTurno, FK_Disciplina) as PS 
    ON PS.FK_Disciplina = MC.FK_Disciplina and ps.FK_Turma = OC.FK_Turma and ps.FK_OfertaTurno = OT.PK_OfertaTurno

UNION ALL

SELECT DISTINCT M.FK_Aluno 'ERPPK_ALUNO', 'REG_' + CAST(OC.FK_Turma AS VARCHAR) 'COD_TURMA', 'REG_' + cast(MC.FK_Disciplina as varchar) 'COD_DISCIPLINA', OT.Numero 'Turno', tm.AnoLectivo, PS.Total 'AulasDadas', '3P' 'PeriodoLetivo' 
FROM {dbRec}M_Matricula M 
    JOIN {dbRec}M_LinhaMatricula LM ON M.PK_Matricula = LM.FK_Matricula 
    JOIN {dbRec}M_OfertaTurno OT ON OT.PK_OfertaTurno = LM.FK_OfertaTurno 
    JOIN {dbRec}M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular 
    JOIN {dbRec}C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular 
    JOIN M_Turma TM ON TM.PK_Turma = M.FK_Turma
    JOIN (
        SELECT FK_OfertaTurno, FK_Turma, FK_Disciplina, COUNT(PK_ProfessorSumario) Total 
        FROM {dbRec}P_ProfessorSumario PS 
            JOIN {dbRec}M_Turma T ON T.PK_Turma = PS.FK_Turma 
            JOIN {dbProf}D_AnoLectivo AN on AN.Ano = T.AnoLectivo
        WHERE T.AnoLectivo = {anoLetivo} AND (PS.DataSumario >= AN.P3DataInicio AND PS.DataSumario <= AN.P3DataFim)
        GROUP BY FK_Turma, FK_OfertaTurno, FK_Disciplina) as PS 
    ON PS.FK_Disciplina = MC.FK_Disciplina and ps.FK_Turma = OC.FK_Turma and ps.FK_OfertaTurno = OT.PK_OfertaTurno";
        }
    }
}
