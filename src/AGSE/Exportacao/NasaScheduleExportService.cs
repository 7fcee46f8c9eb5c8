/*
 * Builds the JSON request that sends teaching timetables to the NASA service, nested as school,
 * then timetable, then weekday, then events. Generate makes one request that uses each row's full
 * validity dates. GenerateSemanas first asks RegistoEnvios.Planear which rows belong to which
 * week, then makes one request per planned week. For each timetable, Montar decides whether it may
 * leave through HorarioPodeSair, picks the teacher row, and merges rows with overlapping dates
 * through JuntarPorDatas. Callers also get back the export row ids whose timetable actually
 * reached the request, so those rows can be marked after sending.
 */
using galnevex.Integrations.Models;
using InovarDal;
using InovarDal.DALIDENT;
using InovarDal.IdentOrmModel;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

// Exportação da mancha horária em formato NASA — cada horário com os seus
// dias e turnos.
namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Holds no fields; every result comes from static service calls made on each invocation, so
    /// two calls can see different data.
    /// </summary>
    public class NasaScheduleExportService
    {
        /// <summary>
        /// Same as the two-argument overload, but the map of row ids is discarded; use it when the
        /// caller will not mark rows as sent.
        /// </summary>
        public NasaScheduleRequest Generate(int anoLetivo)
        {
            Dictionary<int, string> _;
            return Generate(anoLetivo, out _);
        }

        // Gera o pedido com os horários a exportar, com as datas de vigência
        // total de cada linha.
        // `idsPendentes`: das linhas cujo horário saiu no pedido, o Id de
        // cada linha e o respetivo IdHorario.
        public NasaScheduleRequest Generate(int anoLetivo, out Dictionary<int, string> idsPendentes)
        {
            // Only the rows returned here feed the request and the id map; their teacher ids are
            // de-duplicated before the lookup so each teacher is resolved once.
            var linhas = HorarioBaseManagerService.GetToExport(anoLetivo);
            var professores = InovarServices.EnsinoBasico.UtilService.DaIdentProfs(
                linhas.Select(x => x.FK_Professor).Distinct().ToList());
            // The grouping NIF is resolved once and reused by every HorarioPodeSair and NifDocente
            // check inside Montar.
            var nifAgrupamento = EscolaService.GetNIFEscolaComFallbackProfissional(1);

            HashSet<string> idsHorarioEnviados;
            // A null week makes Montar use each row's EventoDocenteInicio/Fim and pick the teacher
            // row that is current on today's date.
            NasaScheduleRequest pedido = Montar(anoLetivo, linhas, professores, nifAgrupamento,
                null, out idsHorarioEnviados);

            // A row enters the map only when its IdHorario produced at least one event in the
            // request, so rows of skipped or empty timetables stay out; ToDictionary throws if two
            // rows share an Id.
            idsPendentes = linhas
                .Where(x => idsHorarioEnviados.Contains(x.IdHorario))
                .ToDictionary(x => x.Id, x => x.IdHorario);

            return pedido;
        }

        // Reenvio semanal: um pedido por semana planeada (data = segunda;
        // pedido = null quando não há nada a enviar nessa semana), com as
        // linhas de cada semana e, na semana atual, também as linhas válidas
        // (estado 2) a exportar.
        internal List<Tuple<DateTime, NasaScheduleRequest, Dictionary<int, string>>> GenerateSemanas(
            int anoLetivo, DateTime hoje)
        {
            var linhas = HorarioBaseManagerService.GetToExport(anoLetivo);
            // Rows already in state "2" are not planned by week; the loop below appends them to
            // the current week's request only.
            var validos = linhas.Where(x => x.Estado == "2").ToList();

            // Current rows are grouped by timetable, and groups that SaltarHorario rejects are
            // dropped. Within the kept groups only rows passing EstaValidoParaExportar remain, so
            // a kept timetable can map to an empty list.
            Dictionary<string, List<ManchaHoraria>> horarios = HorarioBaseManagerService.GetAtuais(
                    anoLetivo, null, null, false)
                .GroupBy(x => x.IdHorario)
                .Where(g => !HorarioBaseManagerService.SaltarHorario(g))
                .ToDictionary(g => g.Key, g => g.Where(HorarioBaseManagerService.EstaValidoParaExportar).ToList());

            // O que já fora aceite pelo NASA, a partir dos envios registados.
            var envios = HorarioBaseManagerService.GetEnvios(anoLetivo, null);
            Dictionary<string, List<Tuple<DateTime, List<ManchaHoraria>, DateTime?>>> aceitesPorHorario
                = RegistoEnvios.Aceites(envios, HorarioBaseManagerService.GetExportadas(anoLetivo));

            // As recusas registadas nos envios.
            var recusasPorHorario = RegistoEnvios.Recusadas(envios);

            // Início do primeiro período letivo válido do ano; sem períodos,
            // a data de hoje.
            var primeiroPeriodo = ManchaHorariaAnoLetivo.CalendarioLetivo
                .LerPeriodosAno(anoLetivo).Values
                .Where(ManchaHorariaAnoLetivo.CalendarioLetivo.PeriodosValidos)
                .Select(p => p[0].Item1)
                .DefaultIfEmpty(hoje)
                .Min();

            // Plan keys are Mondays, so comparing each key with this value picks out the current
            // week.
            DateTime semanaAtual = SemanaExportacao.Segunda(hoje);

            // Os professores de todas as linhas planeadas e das linhas válidas,
            // resolvidos uma vez para o ano inteiro.
            var professores = InovarServices.EnsinoBasico.UtilService.DaIdentProfs(
                horarios.Values.SelectMany(x => x).Concat(validos)
                    .Select(x => x.FK_Professor).Distinct().ToList());
            var nifAgrupamento = EscolaService.GetNIFEscolaComFallbackProfissional(1);

            var saidas = new List<Tuple<DateTime, NasaScheduleRequest, Dictionary<int, string>>>();
            // Timetables with at least one export row outside state "2"; a timetable with mixed
            // states appears both here and among the valid rows.
            var idsPorValidar = new HashSet<string>(linhas
                .Where(x => x.Estado != "2")
                .Select(x => x.IdHorario));

            // The first valid period start is passed for two parameters. The result is iterated as
            // week to keyed row lists, and only the flattened rows are used below.
            var planos = RegistoEnvios.Planear(
                horarios, aceitesPorHorario, recusasPorHorario,
                idsPorValidar,
                primeiroPeriodo, primeiroPeriodo, hoje);

            foreach (var semana in planos)
            {
                // Flattens every row list planned for this week; only the current week also
                // receives the state "2" rows.
                var aEnviar = semana.Value.Values.SelectMany(x => x).ToList();
                if (semana.Key == semanaAtual)
                {
                    aEnviar.AddRange(validos);
                }
                NasaScheduleRequest pedido = null;
                Dictionary<int, string> idsEnviados = new Dictionary<int, string>();
                // A week with nothing planned still gets an entry, with a null request and an
                // empty id map, so the output has one tuple per planned week in plan order.
                if (aEnviar.Any())
                {
                    HashSet<string> enviados;
                    pedido = Montar(anoLetivo, aEnviar, professores, nifAgrupamento, semana.Key,
                        out enviados);
                    // Montar may drop every timetable because it is skipped, not allowed to leave,
                    // or has no events; the week's request is then set to null so callers do not
                    // send an empty request.
                    if (pedido.SchoolSchedules.Any())
                    {
                        // Ids come from all export rows of the year, not only from aEnviar: any
                        // export row whose timetable went out this week is included, while planned
                        // rows absent from GetToExport never appear.
                        idsEnviados = linhas.Where(x => enviados.Contains(x.IdHorario))
                            .ToDictionary(x => x.Id, x => x.IdHorario);
                    }
                    else
                    {
                        pedido = null;
                    }
                }
                saidas.Add(Tuple.Create(semana.Key, pedido, idsEnviados));
            }
            return saidas;
        }

        // Envia UMA semana e devolve o que foi recusado, indexado pelo id de
        // cada horário do pedido, com a mensagem de erro devolvida.
        // `enviar` é injetado para a lógica ser testável sem rede.
        // Nunca devolve null.
        internal static Dictionary<string, string> EnviarSemana(NasaScheduleRequest pedido,
            Func<NasaScheduleRequest, ValidationResult<AGSEExportApiResult>> enviar)
        {
            // The delegate's result decides everything, and any exception it throws propagates to
            // the caller.
            ValidationResult<AGSEExportApiResult> r = enviar(pedido);
            if (r.IsValid)
            {
                // A valid result means nothing was refused, so an empty map is returned.
                return new Dictionary<string, string>();
            }
            string erro = AGSEExportacaoService.BuildErrorMessage(r);
            // A failed send refuses the whole week: every timetable in the request gets the same
            // message. Two schools carrying the same ScheduleId would make ToDictionary throw.
            return pedido.SchoolSchedules
                .SelectMany(e => e.Schedules)
                .ToDictionary(h => h.ScheduleId, _ => erro);
        }

        // O pedido de UMA semana (semana != null) ou com as datas de vigência
        // total (semana == null).
        private static NasaScheduleRequest Montar(int anoLetivo, List<ManchaHoraria> linhas,
            Dictionary<int, Professor> professores, string nifAgrupamento, DateTime? semana,
            out HashSet<string> idsHorarioEnviados)
        {
            // Datas enviadas de uma linha: as da semana planeada, ou a
            // vigência total da linha.
            Func<ManchaHoraria, Tuple<string, string>> datas = m => semana.HasValue
                ? SemanaExportacao.DatasEnviadas(m, semana.Value)
                : Tuple.Create(m.EventoDocenteInicio, m.EventoDocenteFim);

            // The school year label comes from the first year: 2024 gives "24" and 2025 gives
            // "25", so "24-25". The year must have at least four digits or Substring throws.
            string anoInicio = anoLetivo.ToString().Substring(2, 2);
            string anoFim = (anoLetivo + 1).ToString().Substring(2, 2);
            string anoParcial = anoInicio + "-" + anoFim;
            var schoolSchedules = new List<SchoolSchedule>();

            // Rows are grouped by school, then by timetable; schools or timetables that end up
            // with no events are left out rather than sent empty.
            foreach (var escola in linhas.GroupBy(x => x.IdEscola))
            {
                List<Schedule> schedules = new List<Schedule>();
                foreach (var horario in escola.GroupBy(x => x.IdHorario))
                {
                    string idHorario = horario.Key;
                    // O docente válido da semana, ou o atual sem semana.
                    var primeiro = semana.HasValue
                        ? SemanaExportacao.DocenteDaSemana(horario, semana.Value)
                        : SemanaExportacao.DocenteAtual(horario, DateTime.Today);

                    if (HorarioBaseManagerService.SaltarHorario(horario))
                    {
                        continue;
                    }
                    // A teacher missing from the resolved map gives a null NIF, which
                    // HorarioPodeSair passes to NifDocente.Vaga for unassigned timetables.
                    Professor prof = professores.ContainsKey(primeiro.FK_Professor) ? professores[primeiro.FK_Professor] : null;
                    if (!HorarioPodeSair(primeiro,
                        prof != null ? prof.NumeroContribuinte : null, nifAgrupamento))
                    {
                        continue;
                    }
                    ScheduleFacultyMember facultyMember = null;
                    // A timetable can leave through state "2" yet fail this teacher check;
                    // facultyMember then stays null and is omitted from the JSON.
                    bool comDocente = primeiro.DocenteAtribuido
                        && NifDocente.Docente(primeiro.DocenteId, nifAgrupamento);
                    if (comDocente)
                    {
                        // Same lookup as above, used for the name; a missing teacher yields a null
                        // name rather than skipping the timetable.
                        Professor profDocente = professores.ContainsKey(primeiro.FK_Professor) ? professores[primeiro.FK_Professor] : null;
                        string nomeDocente = profDocente != null ? profDocente.Nome : null;
                        // The assignment date falls back to the teacher's start date when it is
                        // blank or whitespace.
                        string dataAtribuicao = string.IsNullOrWhiteSpace(primeiro.DocenteDataAtribuicao)
                            ? primeiro.DocenteDataInicio
                            : primeiro.DocenteDataAtribuicao;

                        facultyMember = new ScheduleFacultyMember
                        {
                            FacultyMemberId = InovarServices.EnsinoBasico.UtilService.CInteger(primeiro.DocenteId),
                            FacultyMemberName = nomeDocente,
                            AssignmentDate = dataAtribuicao,
                            StartDate = primeiro.DocenteDataInicio,
                            EndDate = primeiro.DocenteDataFim,
                            Teaching = true,
                            FacultyMemberType = primeiro.DocenteTipo,
                            ReplacementReasonId = primeiro.DocenteSubIdMotivo,
                        };
                    }

                    // Days that keep no events after the filters below are not added to the week.
                    List<WeekDay> weekDays = new List<WeekDay>();
                    // Com semana, só as linhas do docente da semana; por dia.
                    foreach (var day in (semana.HasValue
                        ? SemanaExportacao.LinhasDoDocente(horario, primeiro)
                        : horario.ToList()).GroupBy(x => x.IdDia))
                    {
                        List<ScheduleEvent> scheduleEvents = new List<ScheduleEvent>();
                        // Rows of one day that share start time, end time, subject and event type
                        // form a group. JuntarPorDatas splits each group into date-overlap blocks,
                        // and each block becomes one event whose classes are the distinct classes
                        // of its rows.
                        foreach (List<ManchaHoraria> linhasNormalizadas in day
                            .GroupBy(d => Tuple.Create(
                                d.HoraInicio,
                                d.HoraFim,
                                d.IdDisciplina,
                                d.TipoEvento))
                            .SelectMany(d => JuntarPorDatas(d, datas)))
                        {
                            ManchaHoraria primeiroEvento = linhasNormalizadas.First();
                            Tuple<string, string> datasPrimeiro = datas(primeiroEvento);
                            // A block of several rows only holds rows whose two dates both parsed,
                            // because a row with a missing date opens a block nothing can join, so
                            // .Value never meets null here. For example, 01-09 to 15-09 and 10-09
                            // to 30-09 give 01-09 to 30-09 in ApiDateFormat. A single row keeps
                            // its date strings unchanged.
                            string evInicio = linhasNormalizadas.Count == 1
                                ? datasPrimeiro.Item1
                                : linhasNormalizadas.Min(x => HorarioBaseManagerService.ParseData(datas(x).Item1).Value).ToString(LessonMappingHelpers.ApiDateFormat);
                            string evFim = linhasNormalizadas.Count == 1
                                ? datasPrimeiro.Item2
                                : linhasNormalizadas.Max(x => HorarioBaseManagerService.ParseData(datas(x).Item2).Value).ToString(LessonMappingHelpers.ApiDateFormat);
                            List<string> turmas = linhasNormalizadas.Select(x => x.IdTurma).Distinct().ToList();

                            // Because && binds before ||, the event is dropped when the first row
                            // lacks either full-validity date, or when its type is "1" and it has
                            // no subject or no class. The test reads EventoDocenteInicio/Fim even
                            // in weekly mode, not the week's dates.
                            if (string.IsNullOrEmpty(primeiroEvento.EventoDocenteInicio)
                                || string.IsNullOrEmpty(primeiroEvento.EventoDocenteFim)
                                || primeiroEvento.TipoEvento == "1"
                                && (string.IsNullOrEmpty(primeiroEvento.IdDisciplina) || !turmas.Any()))
                            {
                                continue;
                            }
                            // Events whose subject equals CodDisciplinaPorModulos are never sent.
                            if (primeiroEvento.IdDisciplina == Lookups.DisciplinaCodeLookup.CodDisciplinaPorModulos)
                            {
                                continue;
                            }

                            // A non-empty approval date forces regime "2" and adds the overtime
                            // block. Its flags are true only for the exact string "1", and a blank
                            // approver id becomes 0.
                            bool temHoraExtraAprovada = !string.IsNullOrEmpty(primeiroEvento.HoraExtraDataAprovacao);
                            string eventRegimen = temHoraExtraAprovada ? "2" : primeiroEvento.IdRegime;
                            var evento = new ScheduleEvent
                            {
                                EventType = primeiroEvento.TipoEvento,
                                StartTime = primeiroEvento.HoraInicio,
                                EndTime = primeiroEvento.HoraFim,
                                StartDate = evInicio,
                                EndDate = evFim,
                                Location = primeiroEvento.Local,
                                EventRegimen = eventRegimen,
                                ClassId = turmas,
                                SubjectId = primeiroEvento.IdDisciplina,
                            };
                            if (temHoraExtraAprovada)
                            {
                                evento.OvertimeRegimenType = new OvertimeRegimenType
                                {
                                    InitialSchedule = primeiroEvento.HoraExtraHorarioInicial == "1",
                                    OvertimeFirstHour = primeiroEvento.HoraExtraPrimeiraHora == "1",
                                    ApprovalDate = primeiroEvento.HoraExtraDataAprovacao,
                                    ApproverId = !string.IsNullOrEmpty(primeiroEvento.HoraExtraIdAprovador)
                                        ? InovarServices.EnsinoBasico.UtilService.CInteger(primeiroEvento.HoraExtraIdAprovador) : 0,
                                    ApproverName = primeiroEvento.HoraExtraNomeAprovador,
                                };
                            }
                            scheduleEvents.Add(evento);
                        }
                        if (scheduleEvents.Any())
                        {
                            weekDays.Add(new WeekDay { DayId = day.Key, Events = scheduleEvents });
                        }
                    }
                    // A timetable is added only if it has at least one day; its state and
                    // recruitment group come from the chosen teacher row.
                    if (weekDays.Any())
                    {
                        schedules.Add(new Schedule
                        {
                            ScheduleId = idHorario,
                            RecruitmentGroup = primeiro.GrupoRecrutamento,
                            State = primeiro.Estado,
                            FacultyMember = facultyMember,
                            Week = weekDays,
                        });
                    }
                }
                if (schedules.Any())
                {
                    schoolSchedules.Add(new SchoolSchedule
                    {
                        SchoolYear = anoParcial,
                        SchoolId = escola.Key,
                        Schedules = schedules,
                    });
                }
            }
            // Built from what was actually added, so it lists only timetables with at least one
            // event; callers use it to decide which export rows count as sent.
            idsHorarioEnviados = new HashSet<string>(
                schoolSchedules.SelectMany(x => x.Schedules).Select(x => x.ScheduleId));
            return new NasaScheduleRequest { SchoolSchedules = schoolSchedules };
        }

        // Quais os horários enviáveis: os válidos para exportação (estado 2)
        // saem sempre; sem docente atribuído decide o NIF (vaga); com docente,
        // o docente tem de ser válido.
        internal static bool HorarioPodeSair(ManchaHoraria primeiro, string nifProfessor, string nifAgrupamento)
        {
            // State "2" short-circuits both NIF checks, so such a timetable leaves even when its
            // teacher is missing from the map.
            if (primeiro.Estado == "2")
            {
                return true;
            }
            if (!primeiro.DocenteAtribuido)
            {
                // With no teacher assigned, the looked-up professor's NIF, which may be null, is
                // judged against the grouping NIF.
                return NifDocente.Vaga(nifProfessor, nifAgrupamento);
            }
            return NifDocente.Docente(primeiro.DocenteId, nifAgrupamento);
        }

        // Agrupa linhas pelas datas enviadas. Linhas com datas completas que se sobrepõem
        // ao bloco anterior entram nesse bloco, para enviar um único turno com o intervalo
        // mais abrangente. Linhas com intervalos disjuntos ou com datas em falta ficam em
        // blocos separados. `datas` é injetado por quem serializa: no reenvio semanal são
        // as datas específicas da semana.
        internal static List<List<ManchaHoraria>> JuntarPorDatas(IEnumerable<ManchaHoraria> linhas,
            Func<ManchaHoraria, Tuple<string, string>> datas = null)
        {
            // The default dates are the full-validity pair, the same dates Montar uses when there
            // is no week.
            datas = datas ?? (m => Tuple.Create(m.EventoDocenteInicio, m.EventoDocenteFim));
            var blocos = new List<List<ManchaHoraria>>();
            DateTime? fimDoBloco = null;
            // Rows are ordered by parsed start date; rows with a missing start sort first, because
            // null precedes any date in the default comparer, and each one becomes its own block.
            foreach (var x in linhas.OrderBy(x => HorarioBaseManagerService.ParseData(datas(x).Item1)))
            {
                DateTime? inicio = HorarioBaseManagerService.ParseData(datas(x).Item1);
                DateTime? fim = HorarioBaseManagerService.ParseData(datas(x).Item2);
                // The test is inclusive, so a row starting on the block's end day joins it.
                // Example: A, 01-09 to 15-09, opens a block ending 15-09; B, 10-09 to 30-09, joins
                // and stretches it to 30-09; C, 05-10 to 20-10, starts later and opens a new
                // block.
                if (inicio != null && fim != null && fimDoBloco != null && inicio <= fimDoBloco)
                {
                    blocos.Last().Add(x);
                    if (fim > fimDoBloco)
                    {
                        fimDoBloco = fim;
                    }
                }
                else
                {
                    blocos.Add(new List<ManchaHoraria> { x });
                    // A row with a missing date clears the block end, so the next row cannot join
                    // it and opens its own block.
                    fimDoBloco = (inicio != null && fim != null) ? fim : (DateTime?)null;
                }
            }
            return blocos;
        }
    }

    // classes para serialização
    public class NasaScheduleRequest
    {
        /// <summary>
        /// The root JSON object; Montar never leaves this null, but the list can be empty.
        /// </summary>
        [JsonProperty("schoolSchedules")]
        public List<SchoolSchedule> SchoolSchedules { get; set; }
    }
    public class SchoolSchedule
    {
        /// <summary>
        /// Holds the two-digit label such as "24-25" built in Montar.
        /// </summary>
        [JsonProperty("schoolYear")]
        public string SchoolYear { get; set; }
        [JsonProperty("schoolId")]
        public string SchoolId { get; set; }
        [JsonProperty("schedules")]
        public List<Schedule> Schedules { get; set; }
    }
    public class Schedule
    {
        [JsonProperty("scheduleId")]
        public string ScheduleId { get; set; }
        [JsonProperty("recruitmentGroup")]
        public string RecruitmentGroup { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        /// <summary>
        /// Null when there is no validated teacher; the key is then left out of the JSON instead of
        /// being written as null.
        /// </summary>
        [JsonProperty("facultyMember", NullValueHandling = NullValueHandling.Ignore)]
        public ScheduleFacultyMember FacultyMember { get; set; }
        /// <summary>
        /// Never empty in requests built by Montar, because timetables without days are not added.
        /// </summary>
        [JsonProperty("week")]
        public List<WeekDay> Week { get; set; }
    }
}
