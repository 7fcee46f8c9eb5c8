/*
 * Pairs the timetable's lessons in a date range with the sumários written for them, and reports
 * for each planned lesson whether a sumário exists. GetAulas reads the sumários of every timetable
 * application and gets the timetable occurrences from HorarioLoader. It then matches them by a
 * text key of application, class, discipline, turno, day and start time; sumários left unmatched
 * become lessons of their own. EventosEmFalta keeps only lessons that have an occurrence and looks
 * up teachers and schools in one batch each. Of the four states, it sets only Dado and Indefinido.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.Horarios;

namespace InovarServices.GLOBAL_.Aulas
{
    /// <summary>What became of a planned lesson: given (it has a sumário), not yet decided, discarded or deleted by the management.</summary>
    public enum EstadoEventoEmFalta
    {
        Dado,
        Indefinido,
        Descartado,
        Eliminado
    }

    /// <summary>A sumário written for a lesson (P_ProfessorSumario).</summary>
    public partial class Sumario
    {
        public int Id { get; set; }
        /// <summary>
        /// Defaults to true. The GetAulas query does not select this column.
        /// </summary>
        public bool Exportavel { get; set; } = true;
        public DateTime DataSumario { get; set; }
        /// <summary>
        /// GetAulas overwrites this default with the application the sumário was read from.
        /// </summary>
        public AppItem App { get; set; } = AppItem.Regular;
        public int EscolaId { get; set; }
        public int MatrizCurricularId { get; set; }
        public int TipoDisciplinaId { get; set; }
        public string TipoDisciplinaSecundario { get; set; }
        public string Descricao { get; set; }
        /// <summary>
        /// Text that is part of the matching key. It must equal the timetable's HoraInicio exactly,
        /// character for character.
        /// </summary>
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
        public int TurmaId { get; set; }
        public int AnoId { get; set; }
        public int ProfessorId { get; set; }
        public int DisciplinaId { get; set; }
        public int GrupoOpcaoId { get; set; }
        public int Turno { get; set; }
        public bool SemNumeracao { get; set; }
        public bool NumeracaoCanceladaPelaGestao { get; set; }
        public int ProfessorQueFoiSubstituidoId { get; set; }
        public int OfertaTurnoDiscSubstituidaId { get; set; }
        public int OfertaTurnoId { get; set; }
        /// <summary>
        /// Null when the row has no DataEscrita.
        /// </summary>
        public DateTime? DataEscrita { get; set; }
    }

    /// <summary>A lesson of the period: the timetable's occurrence (none for a sumário outside the timetable) and its sumários.</summary>
    public partial class Aula
    {
        /// <summary>
        /// Null for a sumário with no occurrence. EventosEmFalta skips those lessons.
        /// </summary>
        public HorarioEvento Evento { get; set; }
        /// <summary>
        /// Taken from the class lookup for an occurrence, where it is 0 when the class is not
        /// found, or from the sumário itself otherwise.
        /// </summary>
        public int EscolaId { get; set; }
        public int AnoId { get; set; }
        public List<Sumario> Sumarios { get; set; } = new List<Sumario>();
    }

    /// <summary>A planned lesson and what became of it, with the teacher, the school and the times.</summary>
    public partial class EventoEmFalta
    {
        public EstadoEventoEmFalta Estado { get; set; }
        public AppItem AppItem { get; set; }
        public int TurmaId { get; set; }
        public int DisciplinaId { get; set; }
        public int ProfessorId { get; set; }
        /// <summary>
        /// The NIF comes from D_Professor when the teacher is found there, otherwise from the
        /// timetable's docente.
        /// </summary>
        public string ProfessorNIF { get; set; }
        public string Professor { get; set; }
        public DateTime Dia { get; set; }
        public int GrupoOpcaoId { get; set; }
        public int TipoDisciplinaId { get; set; }
        public int Turno { get; set; }
        /// <summary>
        /// Empty when the school is not found.
        /// </summary>
        public string CodigoEscolaMISI { get; set; }
        public int MatrizCurricularId { get; set; }
        public int AnoId { get; set; }
        /// <summary>
        /// The day plus the parsed start time. A start that does not parse gives midnight.
        /// </summary>
        public DateTime DataInicio { get; set; }
        public DateTime DataTermo { get; set; }
        public string HoraInicio { get; set; }
    }

    public partial class AulasService
    {
        /// <summary>
        /// The lessons between the dates: each occurrence of the timetable (regular and professional school) with the sumários
        /// written for it (same application, class, discipline, turno, day and start), and the sumários outside the timetable on their own.
        /// </summary>
        public static IEnumerable<Aula> GetAulas(DateTime inicio, DateTime fimIntervalo, int anoLetivo, DateTime hoje, string nif)
        {
            // Runs one query per application and tags each sumário with its application inside the
            // projection. The start bound is cut to the date, while the end bound keeps the time
            // it was given.
            var sumarios = HorarioLoader.Aplicacoes().SelectMany(app => HorarioLoader.Q(app, @"SELECT S.PK_ProfessorSumario Id, S.DataSumario, T.FK_Escola EscolaId, MC.PK_MatrizCurricular MatrizCurricularId, S.Descricao, S.HoraInicio, S.HoraTermo,
                    OC.FK_Turma TurmaId, ISNULL(T.FK_Ano, 0) AnoId, S.FK_Professor ProfessorId, MC.FK_Disciplina DisciplinaId, ISNULL(MC.FK_GrupoOpcaoDisciplinar, 0) GrupoOpcaoId, ISNULL(OT.Numero, 0) Turno,
                    S.SemNumeracao, S.NumeracaoCanceladaPelaGestao, ISNULL(S.FK_ProfessorQueFoiSubstituido, 0) ProfessorQueFoiSubstituidoId, S.FK_OfertaTurno OfertaTurnoId, S.DataEscrita
                FROM P_ProfessorSumario S JOIN M_OfertaTurno OT ON OT.PK_OfertaTurno = S.FK_OfertaTurno JOIN M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular
                JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular JOIN M_Turma T ON T.PK_Turma = OC.FK_Turma
                WHERE T.AnoLectivo = @ano AND S.DataSumario >= @inicio AND S.DataSumario <= @fim",
                SQL.Parameter("ano", anoLetivo), SQL.Parameter("inicio", inicio.Date), SQL.Parameter("fim", fimIntervalo)).ToTypedList<Sumario>().Select(s => { s.App = app; return s; })).ToList();
            // Occurrences are requested with both bounds cut to dates.
            var eventos = new HorarioLoader().GetHorarios(inicio.Date, fimIntervalo.Date, anoLetivo, true);
            // Class ids repeat across databases, so the key is "(int)app#id". The value pairs the
            // school with the year, and nulls become 0 through ISNULL.
            var turmas = HorarioLoader.Aplicacoes().SelectMany(app => HorarioLoader.Q(app, "SELECT PK_Turma, ISNULL(T.FK_Escola, 0) FK_Escola, ISNULL(FK_Ano, 0) FK_Ano FROM M_Turma T WHERE AnoLectivo = @ano", SQL.Parameter("ano", anoLetivo))
                .Rows.Cast<System.Data.DataRow>().Select(r => Tuple.Create(app, r))).ToDictionary(r => (int)r.Item1 + "#" + r.Item2["PK_Turma"], r => Tuple.Create(Convert.ToInt32(r.Item2["FK_Escola"]), Convert.ToInt32(r.Item2["FK_Ano"])));
            // The key joins the application number, class, discipline, turno, the day as yyyyMMdd,
            // and the start text, for example "app#12#30#0#day#08:30". Sumários and occurrences
            // must agree on every part to be paired.
            Func<AppItem, int, int, int, DateTime, string, string> chave = (app, turma, disciplina, turno, dia, hora) => string.Join("#", (int)app, turma, disciplina, turno, dia.ToString("yyyyMMdd"), hora);
            // A lookup lets a lesson with several sumários receive all of them. A key that is
            // absent yields an empty sequence rather than an exception.
            var porAula = sumarios.ToLookup(s => chave(s.App, s.TurmaId, s.DisciplinaId, s.Turno, s.DataSumario.Date, s.HoraInicio));
            var usados = new HashSet<Sumario>();
            var aulas = new List<Aula>();
            foreach (var e in eventos)
            {
                // A class missing from the lookup gives school 0 and year 0.
                var turma = turmas.ContainsKey((int)e.AplicacaoOrigem + "#" + e.FK_Turma) ? turmas[(int)e.AplicacaoOrigem + "#" + e.FK_Turma] : Tuple.Create(0, 0);
                var doEvento = porAula[chave(e.AplicacaoOrigem, e.FK_Turma, e.FK_Disciplina, e.NumeroTurno, e.Dia.Date, e.HoraInicio)].ToList();
                // Records which sumários were paired, so they are not added again as lessons of
                // their own.
                usados.UnionWith(doEvento);
                aulas.Add(new Aula { Evento = e, EscolaId = turma.Item1, AnoId = turma.Item2, Sumarios = doEvento });
            }
            // A sumário matching no occurrence, such as one outside the timetable, becomes a
            // lesson without an Evento.
            aulas.AddRange(sumarios.Where(s => !usados.Contains(s)).Select(s => new Aula { EscolaId = s.EscolaId, AnoId = s.AnoId, Sumarios = new List<Sumario> { s } }));
            return aulas;
        }

        /// <summary>The timetable's lessons with what became of them: given when a sumário was written, otherwise not decided.</summary>
        public static List<EventoEmFalta> EventosEmFalta(IEnumerable<Aula> aulas)
        {
            // Lessons without an occurrence are dropped, so sumários outside the timetable never
            // appear here.
            var comEvento = aulas.Where(a => a.Evento != null).ToList();
            // Teachers and schools are each loaded in one batch from the distinct ids.
            var professores = EnsinoBasico.UtilService.DaIdentProfs(comEvento.Select(a => a.Evento.FK_Professor).Distinct().ToList());
            var escolas = EnsinoBasico.UtilService.HashEscolaAgrupamento(comEvento.Select(a => a.EscolaId).Distinct().ToList());
            return comEvento.Select(a =>
            {
                var e = a.Evento;
                InovarDal.DALIDENT.Professor p;
                // p stays null when the teacher is not in D_Professor. The NIF then comes from the
                // timetable and the name is "".
                professores.TryGetValue(e.FK_Professor, out p);
                escolas.TryGetValue(a.EscolaId, out var escola);
                return new EventoEmFalta
                {
                    Estado = a.Sumarios.Any() ? EstadoEventoEmFalta.Dado : EstadoEventoEmFalta.Indefinido,
                    AppItem = e.AplicacaoOrigem, TurmaId = e.FK_Turma, DisciplinaId = e.FK_Disciplina, ProfessorId = e.FK_Professor,
                    ProfessorNIF = p != null ? p.NumeroContribuinte : e.Docente.NIF, Professor = p != null ? p.Nome : "",
                    Dia = e.Dia.Date, GrupoOpcaoId = e.FK_GrupoOpcaoDisciplinar, TipoDisciplinaId = e.FK_TipoDisciplina, Turno = e.NumeroTurno,
                    CodigoEscolaMISI = escola != null ? escola.CodigoEscolaMISI : "", MatrizCurricularId = e.IdMatrizCurricular, AnoId = a.AnoId,
                    DataInicio = e.Dia.Date + Hora(e.HoraInicio), DataTermo = e.Dia.Date + Hora(e.HoraTermo), HoraInicio = e.HoraInicio
                };
            }).ToList();
        }

        private static TimeSpan Hora(string hhmm)
        {
            TimeSpan t;
            // Only the exact "hh:mm" form parses. Null, "" or any other form gives zero, which
            // puts the date at midnight.
            return TimeSpan.TryParseExact(hhmm ?? "", @"hh\:mm", null, out t) ? t : TimeSpan.Zero;
        }
    }
}
