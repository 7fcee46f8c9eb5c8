/*
 * Turns the weekly timetable slots of each application's database into one dated HorarioEvento per
 * school day, for lessons and for cargos. Both public methods loop over Aplicacoes and read rows
 * through Q, which adapts the regular-school SQL to the professional schema, into Slot objects.
 * They build the school-day test once with DiasLetivos. For each row, Dias lists the dates where
 * the weekday, the requested range, the slot's range and the teacher's range all meet, and Evento
 * builds the occurrence. Lessons can also drop dates that a substitute covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.Profissional;

namespace InovarServices.Horarios
{
    /// <summary>
    /// The dated occurrences of the school's timetable (H_Horario: weekly slots of an offer-turno or of a teacher's
    /// non-teaching activity), on the school days of the year's periods, without holidays: the regular school's and,
    /// where its database answers, the professional school's (its own H_Horario and calendar).
    /// </summary>
    public partial class HorarioLoader
    {
        /// <summary>
        /// The lessons between the dates: one occurrence per day of each slot and each teacher assigned to its offer that day;
        /// with substitutions, the assignment a substitution replaces gives no lessons while the substitute covers it.
        /// </summary>
        public List<HorarioEvento> GetHorarios(DateTime inicio, DateTime fim, int anoLetivo, bool comSubstituicoes)
        {
            // The regular school's occurrences come first, followed by the professional school's.
            return Aplicacoes().SelectMany(app => GetHorarios(app, inicio, fim, anoLetivo, comSubstituicoes)).ToList();
        }

        private static List<HorarioEvento> GetHorarios(AppItem app, DateTime inicio, DateTime fim, int anoLetivo, bool comSubstituicoes)
        {
            // There is one row per slot and per teacher assignment of its offer-turno. A slot with
            // an original teacher and a substitute gives two rows, and both would produce the
            // lesson on the same date unless the substitution check below removes one.
            var linhas = Q(app, @"SELECT H.PK_Horario, H.DiaSemana, H.HoraInicio, H.HoraTermo, H.Sala, H.Inicio SlotInicio, H.Fim SlotFim,
                    OC.FK_Turma, MC.FK_Disciplina, MC.PK_MatrizCurricular IdMatrizCurricular, ISNULL(OT.Numero, 0) NumeroTurno, ISNULL(MC.FK_GrupoOpcaoDisciplinar, 0) FK_GrupoOpcaoDisciplinar,
                    OP.PK_OfertaProfessor, OP.FK_Professor, OP.Inicio DocenteInicio, OP.Fim DocenteFim, OP.Fk_MotivoSubstituicao, OP.FK_OfertaProfessorSubstituido
                FROM H_Horario H JOIN M_OfertaTurno OT ON OT.PK_OfertaTurno = H.FK_OfertaTurno JOIN M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular
                JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular JOIN M_OfertaProfessor OP ON OP.FK_OfertaTurno = OT.PK_OfertaTurno
                WHERE H.AnoLectivo = @ano", SQL.Parameter("ano", anoLetivo)).ToTypedList<Slot>();
            // Substitute rows are keyed by slot and by the assignment they replace. For example,
            // in slot 10, assignment 7 replacing assignment 5 gets the key "10#5". A lookup
            // returns an empty sequence for absent keys, so rows that nobody replaces pass the
            // check below.
            var substituidos = linhas.Where(l => l.Fk_MotivoSubstituicao > 0 && l.FK_OfertaProfessorSubstituido > 0).ToLookup(l => l.PK_Horario + "#" + l.FK_OfertaProfessorSubstituido);
            // Teacher records are fetched once for every row; Evento reads the NIF from them.
            var nifs = EnsinoBasico.UtilService.DaIdentProfs(linhas.Select(l => l.FK_Professor).ToList());
            // The school-day test is built once per application and reused for every row and date.
            var letivo = DiasLetivos(app, anoLetivo);
            var ret = new List<HorarioEvento>();
            foreach (var l in linhas)
                foreach (var dia in Dias(l, inicio, fim, anoLetivo, letivo))
                {
                    // The replaced assignment's row (key "10#5" from its own PK_OfertaProfessor 5)
                    // is skipped on days the substitute's dates cover, while the substitute's row
                    // still gives the lesson. Without comSubstituicoes both appear. Professional
                    // rows carry NULL substitution columns, so none is ever skipped there.
                    if (comSubstituicoes && substituidos[l.PK_Horario + "#" + l.PK_OfertaProfessor].Any(s => s.Cobre(dia, anoLetivo)))
                        continue;
                    var e = Evento(app, l, dia, nifs, anoLetivo);
                    // Only lessons fill these fields; cargos fill FK_ProfessorActividadeNaoLectiva
                    // instead.
                    e.FK_Turma = l.FK_Turma;
                    e.FK_Disciplina = l.FK_Disciplina;
                    e.IdMatrizCurricular = l.IdMatrizCurricular;
                    e.NumeroTurno = l.NumeroTurno;
                    e.FK_GrupoOpcaoDisciplinar = l.FK_GrupoOpcaoDisciplinar;
                    // Only a positive reason marks the occurrence as a substitute's; 0 or NULL
                    // gives null.
                    e.Docente.IdMotivoSubstituicao = l.Fk_MotivoSubstituicao > 0 ? l.Fk_MotivoSubstituicao : null;
                    ret.Add(e);
                }
            return ret;
        }

        /// <summary>The cargos (non-teaching activities with a slot) between the dates, within the activity's period.</summary>
        public List<HorarioEvento> GetCargos(DateTime inicio, DateTime fim, int anoLetivo)
        {
            return Aplicacoes().SelectMany(app => GetCargos(app, inicio, fim, anoLetivo)).ToList();
        }

        private static List<HorarioEvento> GetCargos(AppItem app, DateTime inicio, DateTime fim, int anoLetivo)
        {
            // The slot is tied to the teacher's activity rather than an offer-turno. The
            // activity's Inicio and Termo are aliased DocenteInicio and DocenteFim, so Dias keeps
            // the dates within the activity period. FK_Turma is 0 for an activity without a class.
            // No substitution check applies here.
            var linhas = Q(app, @"SELECT H.PK_Horario, H.DiaSemana, H.HoraInicio, H.HoraTermo, H.Sala, H.Inicio SlotInicio, H.Fim SlotFim,
                    ISNULL(A.FK_Turma, 0) FK_Turma, A.PK_ProfessorActividadeNaoLectiva FK_ProfessorActividadeNaoLectiva, A.FK_Professor, A.Inicio DocenteInicio, A.Termo DocenteFim
                FROM H_Horario H JOIN P_ProfessorActividadesNaoLectivas A ON A.PK_ProfessorActividadeNaoLectiva = H.FK_ProfessorActividadeNaoLectiva
                WHERE H.AnoLectivo = @ano", SQL.Parameter("ano", anoLetivo)).ToTypedList<Slot>();
            var nifs = EnsinoBasico.UtilService.DaIdentProfs(linhas.Select(l => l.FK_Professor).ToList());
            var letivo = DiasLetivos(app, anoLetivo);
            var ret = new List<HorarioEvento>();
            foreach (var l in linhas)
                foreach (var dia in Dias(l, inicio, fim, anoLetivo, letivo))
                {
                    var e = Evento(app, l, dia, nifs, anoLetivo);
                    e.FK_Turma = l.FK_Turma;
                    e.FK_ProfessorActividadeNaoLectiva = l.FK_ProfessorActividadeNaoLectiva;
                    ret.Add(e);
                }
            return ret;
        }

        /// <summary>The applications whose timetable and sumários are loaded: the regular school and, where its database answers, the professional one.</summary>
        internal static AppItem[] Aplicacoes()
        {
            // This is checked on every call, so the professional school drops out of both loaders
            // whenever its database does not answer.
            return SQL.CanConnectTo(BdItem.Profissional) ? new[] { AppItem.Regular, AppItem.Profissional } : new[] { AppItem.Regular };
        }

        /// <summary>
        /// The query on the application's database, written for the regular school's schema; for the professional school the
        /// offer's matrix is reached through its C_DistribuicaoCurricular, the teachers are in M_ProfessorTurno (no substitutions)
        /// and the class's school is FK_EscolaAgrupamento.
        /// </summary>
        internal static System.Data.DataTable Q(AppItem app, string sql, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            if (app != AppItem.Profissional)
                return SQL.Q(BdItem.Regular, sql, parameters);
            // Each Replace must match the exact text of the queries above. If a JOIN's wording or
            // spacing changes, the replacement does nothing and the regular-school SQL runs
            // unchanged. The M_ProfessorTurno subquery returns the same column names as
            // M_OfertaProfessor, with NULL substitution columns.
            return SQL.Q(BdItem.Profissional, sql
                .Replace("JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular", "JOIN C_DistribuicaoCurricular DC ON DC.PK_DistribuicaoCurricular = OC.FK_DistribuicaoCurricular JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = DC.FK_MatrizCurricular")
                .Replace("JOIN M_OfertaProfessor OP", "JOIN (SELECT PK_ProfessorTurno PK_OfertaProfessor, FK_OfertaTurno, FK_Professor, Inicio, Fim, NULL Fk_MotivoSubstituicao, NULL FK_OfertaProfessorSubstituido FROM M_ProfessorTurno) OP")
                .Replace("T.FK_Escola", "T.FK_EscolaAgrupamento"), parameters);
        }

        private static HorarioEvento Evento(AppItem app, Slot l, DateTime dia, Dictionary<int, InovarDal.DALIDENT.Professor> nifs, int anoLetivo)
        {
            // An assignment with no start or end falls back to the whole school year: for
            // anoLetivo 2023, that is 2023-09-01 to 2024-08-31. A teacher with no record gets a
            // null NIF.
            return new HorarioEvento
            {
                PK_Horario = l.PK_Horario, AplicacaoOrigem = app, FK_Professor = l.FK_Professor, Dia = dia,
                HoraInicio = l.HoraInicio, HoraTermo = l.HoraTermo, Sala = l.Sala,
                Docente = new DocenteEvento
                {
                    NIF = nifs.ContainsKey(l.FK_Professor) ? nifs[l.FK_Professor].NumeroContribuinte : null,
                    Inicio = l.DocenteInicio ?? new DateTime(anoLetivo, 9, 1), Fim = l.DocenteFim ?? new DateTime(anoLetivo + 1, 8, 31)
                }
            };
        }

        /// <summary>The school days: inside the three periods of the application's year, without Sundays and holidays.</summary>
        private static Func<DateTime, bool> DiasLetivos(AppItem app, int anoLetivo)
        {
            // The professional school uses its own periods. The holiday list below is the same for
            // both applications.
            var periodos = (app == AppItem.Profissional ? ProfissionalAnoLectivoService.DaDatasPeriodosAnoLectivo(anoLetivo) : new AnoLectivoService().DaDatasPeriodosAnoLectivo(anoLetivo, false)).Values.ToList();
            var feriados = new HashSet<DateTime>(FeriadosService.DaFeriadosAnoLetivoGuardados(anoLetivo).Select(f => f.Dia.Date));
            // Saturdays count as school days, since only Sundays are excluded by weekday. Period
            // bounds are inclusive by date.
            return d => d.DayOfWeek != DayOfWeek.Sunday && !feriados.Contains(d) && periodos.Any(p => d >= p.Item1.Date && d <= p.Item2.Date);
        }

        private static IEnumerable<DateTime> Dias(Slot l, DateTime inicio, DateTime fim, int anoLetivo, Func<DateTime, bool> letivo)
        {
            // The range runs from the latest of the three starts to the earliest of the three
            // ends, and a missing slot or teacher bound leaves that side open. Example: a request
            // of 2024-01-01..2024-01-31, a slot from 2024-01-10 and a teacher until 2024-01-20
            // give 10..20. If de is after ate, nothing is yielded.
            var de = new[] { inicio.Date, (l.SlotInicio ?? DateTime.MinValue).Date, (l.DocenteInicio ?? DateTime.MinValue).Date }.Max();
            var ate = new[] { fim.Date, (l.SlotFim ?? DateTime.MaxValue).Date, (l.DocenteFim ?? DateTime.MaxValue).Date }.Min();
            // DiaSemana is compared with the DayOfWeek number (Sunday 0, Monday 1 … Saturday 6),
            // so DiaSemana 3 yields only Wednesdays.
            for (var dia = de; dia <= ate; dia = dia.AddDays(1))
                if ((int)dia.DayOfWeek == l.DiaSemana && letivo(dia))
                    yield return dia;
        }

        /// <summary>
        /// Holds a row of either query; the property names match the column aliases. Cargo rows
        /// have no lesson, teacher-assignment or substitution columns.
        /// </summary>
        private class Slot
        {
            public int PK_Horario { get; set; }
            public int DiaSemana { get; set; }
            public string HoraInicio { get; set; }
            public string HoraTermo { get; set; }
            public string Sala { get; set; }
            public DateTime? SlotInicio { get; set; }
            public DateTime? SlotFim { get; set; }
            public int FK_Turma { get; set; }
            public int FK_Disciplina { get; set; }
            public int IdMatrizCurricular { get; set; }
            public int NumeroTurno { get; set; }
            public int FK_GrupoOpcaoDisciplinar { get; set; }
            public int FK_ProfessorActividadeNaoLectiva { get; set; }
            public int PK_OfertaProfessor { get; set; }
            public int FK_Professor { get; set; }
            public DateTime? DocenteInicio { get; set; }
            public DateTime? DocenteFim { get; set; }
            public int? Fk_MotivoSubstituicao { get; set; }
            public int? FK_OfertaProfessorSubstituido { get; set; }

            /// <summary>
            /// The substitute's assignment dates form an inclusive range that is open on a missing
            /// side. The range is tested on the substitute's row to decide whether the replaced
            /// teacher's lesson that day is dropped.
            /// </summary>
            public bool Cobre(DateTime dia, int anoLetivo) => dia >= (DocenteInicio ?? DateTime.MinValue).Date && dia <= (DocenteFim ?? DateTime.MaxValue).Date;
        }
    }
}
