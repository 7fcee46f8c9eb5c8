/*
 * Counts, for the professional courses of one school year, how many lesson summaries were recorded
 * in each of three terms, per class, shift and subject. That count is attached to every student
 * enrolled in the shift. GetDatatable first checks the Profissional connection and returns null
 * when it cannot connect; otherwise it runs the single query GetSQL builds. The query is three
 * near-identical blocks joined with UNION ALL, one per term, tagged '1P', '2P' and '3P'.
 */
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using System.Data;

#pragma warning disable IDE1006 // Estilos de Nomenclatura

namespace galnevex.Integrations.Kstk
{
    public class AssiduidadeRelativaProfissional
    {
        public DataTable GetDatatable(int anoLetivo)
        {
            // Callers must cope with null here, which is different from the empty table returned
            // when the database is reachable but nothing matches.
            if (!SQL.CanConnectTo(InovarMais.Core.Shared.BdItem.Profissional))
                return null;

            return SQL.Q(InovarMais.Core.Shared.BdItem.Profissional, GetSQL(anoLetivo), SQL.EmptyParam);
        }

        private string GetSQL(int anoLetivo)
        {
            string dbProf = SQL.GetBdName(InovarMais.Core.Shared.BdItem.Profissional) + ".dbo.";

            // Each block walks from enrolment line to shift, curricular offer, curricular
            // distribution and matrix to reach the subject. The PS subquery counts summaries per
            // class, shift and subject for the year. PS is an inner join, so a shift with no
            // summaries in a term gives no row for that term. Term 1 has only an upper bound
            // (DataSumario <= P1DataFim), while terms 2 and 3 use their start and end dates
            // inclusively. Codes get a 'PROF_' prefix, so class 12 and subject 7 become 'PROF_12'
            // and 'PROF_7'. DISTINCT drops repeated rows within a block.
            return $@"
SELECT DISTINCT M.FK_Aluno 'ERPPK_ALUNO', 'PROF_' + CAST(OC.FK_Turma AS VARCHAR) 'COD_TURMA', 'PROF_' + cast(MC.FK_Disciplina as varchar) 'COD_DISCIPLINA', OT.Numero 'Turno', tm.AnoLectivo, PS.Total 'AulasDadas', '1P' 'PeriodoLetivo'
FROM {dbProf}M_Matricula M  
    JOIN {dbProf}M_LinhaMatricula LM ON M.PK_Matricula = LM.FK_Matricula 
    JOIN {dbProf}M_OfertaTurno OT ON OT.PK_OfertaTurno = LM.FK_OfertaTurno 
    JOIN {dbProf}M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular 
    JOIN {dbProf}C_DistribuicaoCurricular DC ON DC.PK_DistribuicaoCurricular = OC.FK_DistribuicaoCurricular 
    JOIN {dbProf}C_MatrizCurricular MC ON MC.PK_MatrizCurricular = DC.FK_MatrizCurricular 
    JOIN {dbProf}M_Turma TM ON TM.PK_Turma = OC.FK_Turma
    JOIN (
        SELECT FK_OfertaTurno, FK_Turma, FK_Disciplina, COUNT(PK_ProfessorSumario) Total 
        FROM {dbProf}P_ProfessorSumario PS 
            JOIN {dbProf}M_Turma T ON T.PK_Turma = PS.FK_Turma
            JOIN {dbProf}D_AnoLectivo AN ON AN.Ano = T.AnoLectivo 
        WHERE T.AnoLectivo = {anoLetivo} AND PS.DataSumario <= P1DataFim 
        GROUP BY FK_Turma, FK_OfertaTurno,  FK_Disciplina) as PS 
    ON PS.FK_Disciplina = MC.FK_Disciplina and ps.FK_Turma = OC.FK_Turma and ps.FK_OfertaTurno = OT.PK_OfertaTurno 

UNION ALL

SELECT DISTINCT M.FK_Aluno 'ERPPK_ALUNO', 'PROF_' + CAST(OC.FK_Turma AS VARCHAR) 'COD_TURMA', 'PROF_' + cast(MC.FK_Disciplina as varchar) 'COD_DISCIPLINA', OT.Numero 'Turno', tm.AnoLectivo, PS.Total 'AulasDadas', '2P' 'PeriodoLetivo'
FROM {dbProf}M_Matricula M  
    JOIN {dbProf}M_LinhaMatricula LM ON M.PK_Matricula = LM.FK_Matricula 
    JOIN {dbProf}M_OfertaTurno OT ON OT.PK_OfertaTurno = LM.FK_OfertaTurno 
    JOIN {dbProf}M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular 
    JOIN {dbProf}C_DistribuicaoCurricular DC ON DC.PK_DistribuicaoCurricular = OC.FK_DistribuicaoCurricular 
    JOIN {dbProf}C_MatrizCurricular MC ON MC.PK_MatrizCurricular = DC.FK_MatrizCurricular 
    JOIN {dbProf}M_Turma TM ON TM.PK_Turma = OC.FK_Turma
    JOIN (
        SELECT FK_OfertaTurno, FK_Turma, FK_Disciplina, COUNT(PK_ProfessorSumario) Total 
        FROM {dbProf}P_ProfessorSumario PS 
            JOIN {dbProf}M_Turma T ON T.PK_Turma = PS.FK_Turma
            JOIN {dbProf}D_AnoLectivo AN ON AN.Ano = T.AnoLectivo 
        WHERE T.AnoLectivo = {anoLetivo} AND ( PS.DataSumario >= P2DataInicio AND PS.DataSumario <= P2DataFim)
        GROUP BY FK_Turma, FK_OfertaTurno,  FK_Disciplina) as PS 
    ON PS.FK_Disciplina = MC.FK_Disciplina and ps.FK_Turma = OC.FK_Turma and ps.FK_OfertaTurno = OT.PK_OfertaTurno 

UNION ALL

SELECT DISTINCT M.FK_Aluno 'ERPPK_ALUNO', 'PROF_' + CAST(OC.FK_Turma AS VARCHAR) 'COD_TURMA', 'PROF_' + cast(MC.FK_Disciplina as varchar) 'COD_DISCIPLINA', OT.Numero 'Turno', tm.AnoLectivo, PS.Total 'AulasDadas', '3P' 'PeriodoLetivo'
FROM {dbProf}M_Matricula M  
    JOIN {dbProf}M_LinhaMatricula LM ON M.PK_Matricula = LM.FK_Matricula 
    JOIN {dbProf}M_OfertaTurno OT ON OT.PK_OfertaTurno = LM.FK_OfertaTurno 
    JOIN {dbProf}M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular 
    JOIN {dbProf}C_DistribuicaoCurricular DC ON DC.PK_DistribuicaoCurricular = OC.FK_DistribuicaoCurricular 
    JOIN {dbProf}C_MatrizCurricular MC ON MC.PK_MatrizCurricular = DC.FK_MatrizCurricular 
    JOIN {dbProf}M_Turma TM ON TM.PK_Turma = OC.FK_Turma
    JOIN (
        SELECT FK_OfertaTurno, FK_Turma, FK_Disciplina, COUNT(PK_ProfessorSumario) Total 
        FROM {dbProf}P_ProfessorSumario PS 
            JOIN {dbProf}M_Turma T ON T.PK_Turma = PS.FK_Turma
            JOIN {dbProf}D_AnoLectivo AN ON AN.Ano = T.AnoLectivo 
        WHERE T.AnoLectivo = {anoLetivo} AND ( PS.DataSumario >= P3DataInicio AND PS.DataSumario <= P3DataFim)
        GROUP BY FK_Turma, FK_OfertaTurno,  FK_Disciplina) as PS 
    ON PS.FK_Disciplina = MC.FK_Disciplina and ps.FK_Turma = OC.FK_Turma and ps.FK_OfertaTurno = OT.PK_OfertaTurno ";
        }
    }
}
