using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;

namespace InovarServices.Horarios
{
    /// <summary>
    /// The dated occurrences of the school's timetable (H_Horario: weekly slots of an offer-turno or of a teacher's
    /// non-teaching activity), on the school days of the year's periods, without holidays.
    /// </summary>
    public partial class HorarioLoader
    {
        /// <summary>
        /// The lessons between the dates: one occurrence per day of each slot and each teacher assigned to its offer that day;
        /// the assignment a substitution replaces gives no lessons while the substitute covers it.
        /// </summary>
        public List<HorarioEvento> GetHorarios(DateTime inicio, DateTime fim, int anoLetivo, bool comSubstituicoes)
        {
            var linhas = SQL.Q(BdItem.Regular, @"SELECT H.PK_Horario, H.DiaSemana, H.HoraInicio, H.HoraTermo, H.Sala, H.Inicio SlotInicio, H.Fim SlotFim,
                    OC.FK_Turma, MC.FK_Disciplina, MC.PK_MatrizCurricular IdMatrizCurricular, ISNULL(OT.Numero, 0) NumeroTurno, ISNULL(MC.FK_GrupoOpcaoDisciplinar, 0) FK_GrupoOpcaoDisciplinar,
                    OP.PK_OfertaProfessor, OP.FK_Professor, OP.Inicio DocenteInicio, OP.Fim DocenteFim, OP.Fk_MotivoSubstituicao, OP.FK_OfertaProfessorSubstituido
                FROM H_Horario H JOIN M_OfertaTurno OT ON OT.PK_OfertaTurno = H.FK_OfertaTurno JOIN M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular
                JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular JOIN M_OfertaProfessor OP ON OP.FK_OfertaTurno = OT.PK_OfertaTurno
                WHERE H.AnoLectivo = @ano", SQL.Parameter("ano", anoLetivo)).ToTypedList<Slot>();
            var substituidos = linhas.Where(l => l.Fk_MotivoSubstituicao > 0 && l.FK_OfertaProfessorSubstituido > 0).ToLookup(l => l.PK_Horario + "#" + l.FK_OfertaProfessorSubstituido);
            var nifs = EnsinoBasico.UtilService.DaIdentProfs(linhas.Select(l => l.FK_Professor).ToList());
            var letivo = DiasLetivos(anoLetivo);
            var ret = new List<HorarioEvento>();
            foreach (var l in linhas)
                foreach (var dia in Dias(l, inicio, fim, anoLetivo, letivo))
                {
                    if (substituidos[l.PK_Horario + "#" + l.PK_OfertaProfessor].Any(s => s.Cobre(dia, anoLetivo)))
                        continue;
                    var e = Evento(l, dia, nifs, anoLetivo);
                    e.FK_Turma = l.FK_Turma;
                    e.FK_Disciplina = l.FK_Disciplina;
                    e.IdMatrizCurricular = l.IdMatrizCurricular;
                    e.NumeroTurno = l.NumeroTurno;
                    e.FK_GrupoOpcaoDisciplinar = l.FK_GrupoOpcaoDisciplinar;
                    e.Docente.IdMotivoSubstituicao = l.Fk_MotivoSubstituicao > 0 ? l.Fk_MotivoSubstituicao : null;
                    ret.Add(e);
                }
            return ret;
        }

        /// <summary>The cargos (non-teaching activities with a slot) between the dates, within the activity's period.</summary>
        public List<HorarioEvento> GetCargos(DateTime inicio, DateTime fim, int anoLetivo)
        {
            var linhas = SQL.Q(BdItem.Regular, @"SELECT H.PK_Horario, H.DiaSemana, H.HoraInicio, H.HoraTermo, H.Sala, H.Inicio SlotInicio, H.Fim SlotFim,
                    ISNULL(A.FK_Turma, 0) FK_Turma, A.PK_ProfessorActividadeNaoLectiva FK_ProfessorActividadeNaoLectiva, A.FK_Professor, A.Inicio DocenteInicio, A.Termo DocenteFim
                FROM H_Horario H JOIN P_ProfessorActividadesNaoLectivas A ON A.PK_ProfessorActividadeNaoLectiva = H.FK_ProfessorActividadeNaoLectiva
                WHERE H.AnoLectivo = @ano", SQL.Parameter("ano", anoLetivo)).ToTypedList<Slot>();
            var nifs = EnsinoBasico.UtilService.DaIdentProfs(linhas.Select(l => l.FK_Professor).ToList());
            var letivo = DiasLetivos(anoLetivo);
            var ret = new List<HorarioEvento>();
            foreach (var l in linhas)
                foreach (var dia in Dias(l, inicio, fim, anoLetivo, letivo))
                {
                    var e = Evento(l, dia, nifs, anoLetivo);
                    e.FK_Turma = l.FK_Turma;
                    e.FK_ProfessorActividadeNaoLectiva = l.FK_ProfessorActividadeNaoLectiva;
                    ret.Add(e);
                }
            return ret;
        }

        private static HorarioEvento Evento(Slot l, DateTime dia, Dictionary<int, InovarDal.DALIDENT.Professor> nifs, int anoLetivo)
        {
            return new HorarioEvento
            {
                PK_Horario = l.PK_Horario, AplicacaoOrigem = AppItem.Regular, FK_Professor = l.FK_Professor, Dia = dia,
                HoraInicio = l.HoraInicio, HoraTermo = l.HoraTermo, Sala = l.Sala,
                Docente = new DocenteEvento
                {
                    NIF = nifs.ContainsKey(l.FK_Professor) ? nifs[l.FK_Professor].NumeroContribuinte : null,
                    Inicio = l.DocenteInicio ?? new DateTime(anoLetivo, 9, 1), Fim = l.DocenteFim ?? new DateTime(anoLetivo + 1, 8, 31)
                }
            };
        }

        /// <summary>The school days: inside the year's three periods, without Sundays and holidays.</summary>
        private static Func<DateTime, bool> DiasLetivos(int anoLetivo)
        {
            var periodos = new AnoLectivoService().DaDatasPeriodosAnoLectivo(anoLetivo, false).Values.ToList();
            var feriados = new HashSet<DateTime>(FeriadosService.DaFeriadosAnoLetivoGuardados(anoLetivo).Select(f => f.Dia.Date));
            return d => d.DayOfWeek != DayOfWeek.Sunday && !feriados.Contains(d) && periodos.Any(p => d >= p.Item1.Date && d <= p.Item2.Date);
        }

        private static IEnumerable<DateTime> Dias(Slot l, DateTime inicio, DateTime fim, int anoLetivo, Func<DateTime, bool> letivo)
        {
            var de = new[] { inicio.Date, (l.SlotInicio ?? DateTime.MinValue).Date, (l.DocenteInicio ?? DateTime.MinValue).Date }.Max();
            var ate = new[] { fim.Date, (l.SlotFim ?? DateTime.MaxValue).Date, (l.DocenteFim ?? DateTime.MaxValue).Date }.Min();
            for (var dia = de; dia <= ate; dia = dia.AddDays(1))
                if ((int)dia.DayOfWeek == l.DiaSemana && letivo(dia))
                    yield return dia;
        }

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

            public bool Cobre(DateTime dia, int anoLetivo) => dia >= (DocenteInicio ?? DateTime.MinValue).Date && dia <= (DocenteFim ?? DateTime.MaxValue).Date;
        }
    }
}
