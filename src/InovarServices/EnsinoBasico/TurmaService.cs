/*
 * Reads enrolments by class and classes by pupil across the regular, recorrente and profissional
 * databases. Pupil names and process numbers come from the identity database through a
 * cross-database join. Regular and recorrente enrolments point at their class through
 * M_Matricula.FK_Turma. Profissional enrolments reach the class through M_LinhaMatricula,
 * M_OfertaTurno and M_OfertaCurricular, so those queries use DISTINCT to collapse the repeated
 * rows. GetTurmasAlunos runs its regular query before its profissional one and keeps the first
 * class it finds for each pupil. The active school year is read on its own from D_AnoLectivo.
 */
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;

namespace InovarServices.EnsinoBasico
{
    /// <summary>Enrolments by class: the regular applications' M_Matricula.FK_Turma, the profissional's through its class offers.</summary>
    public partial class TurmaService
    {
        /// <summary>
        /// Returns the pupils enrolled in the class in order of their class number, each tagged
        /// with the application that was asked for.
        /// </summary>
        public static List<DTOAlunoMatriculadoTurma> GetAlunosMatriculadosTurma(AppItem app, int idTurma)
        {
            var ident = SQL.GetBdName(BdItem.Ident);
            string sql;
            BdItem bd;
            // Profissional databases need no separate check for recorrente here. Only the
            // Profissional value takes this branch.
            if (app == AppItem.Profissional)
            {
                bd = BdItem.Profissional;
                // A pupil has one line per offer taken, so the joins can repeat an enrolment.
                // DISTINCT leaves one row per pupil, and the guardian comes from the
                // EncarregadoEducacao column.
                sql = "SELECT DISTINCT m.FK_Aluno, a.NOME AS NomeAluno, a.NumeroProcesso AS Processo, m.NumeroOrdemTurma AS NumOrdem, m.EncarregadoEducacao AS IdEncarregadoEducacao " +
                    "FROM M_Matricula m INNER JOIN M_LinhaMatricula l ON l.FK_Matricula = m.PK_Matricula INNER JOIN M_OfertaTurno ot ON ot.PK_OfertaTurno = l.FK_OfertaTurno " +
                    "INNER JOIN M_OfertaCurricular oc ON oc.PK_OfertaCurricular = ot.FK_OfertaCurricular LEFT JOIN " + ident + ".dbo.I_IdentAluno a ON a.PK_IdentAluno = m.FK_Aluno " +
                    "WHERE oc.FK_Turma = @turma ORDER BY m.NumeroOrdemTurma";
            }
            else
            {
                // Every application other than Profissional and Recorrente reads the regular
                // database.
                bd = app == AppItem.Recorrente ? BdItem.Recorrente : BdItem.Regular;
                // The LEFT JOIN keeps enrolments whose pupil has no identity row. Their name and
                // process number come back null.
                sql = "SELECT m.FK_Aluno, a.NOME AS NomeAluno, a.NumeroProcesso AS Processo, m.NumeroOrdemTurma AS NumOrdem, m.FK_EncarregadoEducacao AS IdEncarregadoEducacao " +
                    "FROM M_Matricula m LEFT JOIN " + ident + ".dbo.I_IdentAluno a ON a.PK_IdentAluno = m.FK_Aluno WHERE m.FK_Turma = @turma ORDER BY m.NumeroOrdemTurma";
            }
            var alunos = SQL.Q(bd, sql, SQL.Parameter("turma", idTurma)).ToTypedList<DTOAlunoMatriculadoTurma>();
            // AplicacaoOrigem is the app argument, not anything read from the rows.
            alunos.ForEach(x => x.AplicacaoOrigem = app);
            return alunos;
        }
    }

    /// <summary>The classes of pupils in a school year, looked up in the regular application and then in the profissional one.</summary>
    public static partial class AlunoTurmaService
    {
        /// <summary>The pupil's class, application and guardian, by pupil id (pupils with no class that year are left out; annulled
        /// enrolments too unless incluiAnulados: situation 7 of the regular enrolment, 6 of the profissional's lines).</summary>
        public static Dictionary<int, DTOAlunoTurma> GetTurmasAlunos(List<int> idsAlunos, int anoLetivo, bool incluiAnulados, bool incluiRegular, bool incluiProfissional)
        {
            var result = new Dictionary<int, DTOAlunoTurma>();
            // Null is treated as no pupils, and repeated ids are removed before they go into the
            // IN lists.
            var ids = (idsAlunos ?? new List<int>()).Distinct().ToList();
            if (!ids.Any())
            {
                return result;
            }
            // Each query carries its database and the application it tags. The order in which they
            // are added decides which class wins.
            var consultas = new List<(BdItem Bd, AppItem App, string Sql)>();
            if (incluiRegular)
            {
                // Regular rows are tagged EnsinoBasico. ISNULL makes an enrolment with no
                // situation count as not annulled.
                consultas.Add((BdItem.Regular, AppItem.EnsinoBasico, "SELECT m.FK_Aluno AS IdAluno, m.FK_EncarregadoEducacao AS IdEncarregadoEducacao, t.Designacao AS Turma " +
                    "FROM M_Matricula m INNER JOIN M_Turma t ON t.PK_Turma = m.FK_Turma WHERE t.AnoLectivo = @ano AND m.FK_Aluno IN (" + ids.ToCsv() + ")" +
                    (incluiAnulados ? "" : " AND ISNULL(m.FK_SituacaoDaMatricula, 0) <> 7")));
            }
            if (incluiProfissional)
            {
                // Here the annulment is checked on each enrolment line (situation 6), not on the
                // enrolment. DISTINCT collapses a pupil's several lines in the same class.
                consultas.Add((BdItem.Profissional, AppItem.Profissional, "SELECT DISTINCT m.FK_Aluno AS IdAluno, m.EncarregadoEducacao AS IdEncarregadoEducacao, t.Designacao AS Turma " +
                    "FROM M_Matricula m INNER JOIN M_LinhaMatricula l ON l.FK_Matricula = m.PK_Matricula INNER JOIN M_OfertaTurno ot ON ot.PK_OfertaTurno = l.FK_OfertaTurno " +
                    "INNER JOIN M_OfertaCurricular oc ON oc.PK_OfertaCurricular = ot.FK_OfertaCurricular INNER JOIN M_Turma t ON t.PK_Turma = oc.FK_Turma " +
                    "WHERE t.AnoLectivo = @ano AND m.FK_Aluno IN (" + ids.ToCsv() + ")" + (incluiAnulados ? "" : " AND ISNULL(l.FK_SituacaoMatricula, 0) <> 6")));
            }
            // The queries run in the order they were added: regular first.
            foreach (var consulta in consultas)
            {
                foreach (var aluno in SQL.Q(consulta.Bd, consulta.Sql, SQL.Parameter("ano", anoLetivo)).ToTypedList<DTOAlunoTurma>())
                {
                    // The first row found wins. A pupil with both a regular and a profissional
                    // enrolment that year keeps the regular class. Among several rows from one
                    // query, with no ORDER BY, the kept one is the first the database returns.
                    if (!result.ContainsKey(aluno.IdAluno))
                    {
                        // Aplicacao is set only on the row that is kept.
                        aluno.Aplicacao = consulta.App;
                        result[aluno.IdAluno] = aluno;
                    }
                }
            }
            return result;
        }
    }

    /// <summary>School years (table D_AnoLectivo of the identity database).</summary>
    public partial class AnoLectivoService
    {
        /// <summary>The school year marked active (0 when none is).</summary>
        public int GetAnoLectivoActivo(int idEscola)
        {
            // MAX picks the latest year when several are marked active. The aggregate always
            // returns one row, whose Ano is null when none is active.
            var dt = SQL.Q(BdItem.Ident, "SELECT MAX(Ano) AS Ano FROM D_AnoLectivo WHERE Activo = 1");
            // The 0 given to Try is the value used for that null.
            return dt.Rows.Count == 0 ? 0 : dt.Rows[0].Try("Ano", 0);
        }
    }
}
