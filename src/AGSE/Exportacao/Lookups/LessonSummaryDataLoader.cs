/*
 * Loads students enrolled in given shifts and their absences on given dates, from the regular
 * database and, when the subsystem has it, the professional one, tagging each row with App 2 or 1.
 * Static SQL fragments, built once, compute each enrolment's exit date. An active situation gives
 * null, a dated situation gives its date, and any other situation gives 1900-01-01. Rows whose
 * export flag is off, or whose exit is not after the period start, are filtered out in SQL before
 * mapping into StudentTurnoRow or StudentAbsenceRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.IGEFE.RCA.Common;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class LessonSummaryDataLoader
    {
        /// <summary>
        /// Takes the earlier of the line-level and enrolment-level exits. Because min ignores
        /// nulls, the result is null only when both situations are active.
        /// </summary>
        private static readonly string SaidaRegular = "(select min(d) from (values (" +
            Saida( "lm.FK_SituacaoMatricula", "lm.DataSituacao", SituacoesMatricula.AtivasRegular, SituacoesMatricula.ComDataRegular ) +
            "), (" +
            Saida( "m.FK_SituacaoDaMatricula", "m.DataSituacaoDaMatricula", SituacoesMatricula.AtivasRegular, SituacoesMatricula.ComDataRegular ) +
            ")) saidas(d))";

        private static readonly string SaidaProfissional =
            Saida( "lm.FK_SituacaoMatricula", "lm.DataSituacao", SituacoesMatricula.AtivasProfissional, SituacoesMatricula.ComDataProfissional );

        /// <summary>
        /// A null exit becomes 9999-12-31, so students who are still active always pass. An exit of
        /// 1900-01-01 never passes.
        /// </summary>
        private static readonly string AlunoNoPeriodoRegular =
            "m.ExportaAlunoMISI = 1 and isnull(" + SaidaRegular + ", '99991231') > @InicioPeriodo";

        private static readonly string AlunoNoPeriodoProfissional =
            "m.ExportarMISI = 1 and isnull(" + SaidaProfissional + ", '99991231') > @InicioPeriodo";

        /// <summary>
        /// Builds a SQL CASE over the situation column. For example, with ativas {1, 2}, situation
        /// 1 gives null. A situation listed by SituacoesMatricula.ComDataNasAulas(comData) gives
        /// its date, or 1900-01-01 when that date is empty. Any other situation gives 1900-01-01.
        /// </summary>
        private static string Saida( string situacao, string data, int[] ativas, int[] comData )
        {
            return "case when " + situacao + " in (" + string.Join( ", ", ativas ) + ") then null when " +
                   situacao + " in (" + string.Join( ", ", SituacoesMatricula.ComDataNasAulas( comData ) ) +
                   ") then isnull(" + data + ", '19000101') else cast('19000101' as datetime) end";
        }

        public List<StudentTurnoRow> GetAlunosPorTurno(
            PeriodoAulas periodo, List<int> turnosRegular, List<int> turnosProfissional )
        {
            var resultado = new List<StudentTurnoRow>();

            //ESE REGULAR
            if ( turnosRegular.Any() )
            {
                // Shift ids are inlined as integers. Rows come back ordered by shift, then by
                // enrolment line.
                var queryRegular = "SELECT lm.FK_OfertaTurno, 2 App, FK_Aluno, lm.pk_linhamatricula, m.DataMatricula, " +
                                   SaidaRegular + " DataSaida " +
                                   "FROM M_linhamatricula lm join M_Matricula m ON lm.FK_Matricula = PK_Matricula WHERE lm.FK_OfertaTurno IN (" +
                                   string.Join( ",", turnosRegular ) + ") AND " + AlunoNoPeriodoRegular +
                                   " ORDER BY lm.FK_OfertaTurno, lm.pk_linhamatricula";
                var paramsPeriodo =
                    SQL.Parameter<DateTime>( "InicioPeriodo", periodo.Inicio );
                var alunosRegular = SQL
                    .Q( BdItem.ESECEP, queryRegular, paramsPeriodo )
                    .ToTypedList<StudentTurnoRow>();
                resultado.AddRange( alunosRegular );
            }

            //ESE PROFISSIONAL
            if ( turnosProfissional.Any() && SubSistema.TemProfissional() )
            {
                var queryProfissional = "SELECT lm.FK_OfertaTurno, 1 App, FK_Aluno, lm.pk_linhamatricula, m.DataMatricula, " +
                                        SaidaProfissional + " DataSaida " +
                                        "FROM M_linhamatricula lm join M_Matricula m ON lm.FK_Matricula = PK_Matricula WHERE lm.FK_OfertaTurno IN (" +
                                        string.Join( ",", turnosProfissional ) + ") AND " + AlunoNoPeriodoProfissional +
                                        " ORDER BY lm.FK_OfertaTurno, lm.pk_linhamatricula";
                var paramsPeriodo =
                    SQL.Parameter<DateTime>( "InicioPeriodo", periodo.Inicio );
                var alunosProfissional = SQL
                    .Q( BdItem.E_Digital, queryProfissional, paramsPeriodo )
                    .ToTypedList<StudentTurnoRow>();
                resultado.AddRange( alunosProfissional );
            }

            return resultado;
        }
        
        public List<StudentAbsenceRow> GetFaltas( List<DateTime> listaDatas )
        {
            // Returns early without any query, since an empty date list would produce an invalid
            // IN ().
            if ( !listaDatas.Any() ) return new List<StudentAbsenceRow>();

            // Each date becomes a quoted eight-digit year-month-day literal, so the time part is
            // dropped. This is why EmptyParam is passed below.
            var wholeDates = string.Join( ", ", listaDatas.Select( x => "'" + x.ToString( "yyyyMMdd" ) + "'" ) );

            var faltasRegular = @"select fk_linhamatricula, fk_tipofalta, datafalta, horainicio, HoraTermo, 2 App 
 from M_MatriculaFalta 
 where DataFalta IN (" + wholeDates + ")";

            // Absence lines are joined to the time-per-type table, so one absence yields one row
            // per matching join row.
            var faltasProfissional = @"SELECT FK_LinhaMatricula, FK_tipofalta, DataFalta, HoraInicio, HoraTermo, 1 App FROM M_LinhaMatriculaFalta join m_tempotipofalta on FK_LinhaMatriculaFalta = PK_LinhaMatriculaFalta where DataFalta IN (" + wholeDates + ")";

            var faltas = SQL
                .Q( BdItem.ESECEP, faltasRegular, SQL.EmptyParam )
                .ToTypedList<StudentAbsenceRow>();

            if ( SubSistema.TemProfissional() )
            {
                faltas.AddRange( SQL
                    .Q( BdItem.E_Digital, faltasProfissional, SQL.EmptyParam )
                    .ToTypedList<StudentAbsenceRow>() );
            }

            return faltas;
        }
    }
}
