/*
 * Builds the school-year schedule blocks from timetable lesson events and teacher duty events,
 * then hands them to the import service for the full generation. Gerar reads each application's
 * term periods and keeps the valid ones. It takes the year's start and end from them and loads
 * lessons and duties in that range, sorted by a fixed order. Lessons go through Aulas and duties
 * through Cargos; the two record lists and the school lookup filled by Cargos go to GerarCompleto,
 * and the generation state is then saved. The work runs under
 * HorarioBaseManagerService.LockIdHorario, and any exception becomes a logged error Result.
 */
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.AGSE.Exportacao.Lookups;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.GLOBAL_.MonitorizacaoSumarios;
using InovarServices.Horarios;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using Result = galnevex.Services.Responses.Result;

namespace galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo
{
    /// <summary>
    /// Gera as manchas horárias a partir do ano letivo, agregando os eventos do horário e dos
    /// cargos entre o início e o fim do ano, alinhados com os calendários das aplicações.
    /// </summary>
    public class ManchaHorariaAnoLetivoService
    {
        /// <summary>
        /// Format of every date string written onto the records.
        /// </summary>
        private const string FormatoData = "yyyy-MM-dd";

        /// <summary>Gera a partir das datas do calendário, sem ajuste por importação (Untis).</summary>
        public static Result Gerar(int anoLetivo, string user, string ip)
        {
            // A null function means no Untis adjustment value is computed for any record.
            return Gerar(anoLetivo, user, ip, null);
        }

        /// <summary>
        /// Gera as manchas horárias de um ano letivo a partir das aulas e dos cargos do horário
        /// e grava o resultado da geração.
        /// 
        /// <paramref name="necessidadeUntis"/> indica, para cada mancha, a necessidade do ajuste do Untis.
        /// </summary>
        internal static Result Gerar(int anoLetivo, string user, string ip,
            Func<ManchaHoraria, string> necessidadeUntis)
        {
            try
            {
                // ImportarHorario already holds this lock when it calls here; C# lock is reentrant
                // on the same thread, so this nested acquire does not block.
                lock (HorarioBaseManagerService.LockIdHorario)
                {
                    var calendario = CalendarioLetivo.LerPeriodosAno(anoLetivo)
                        .Where(x => CalendarioLetivo.PeriodosValidos(x.Value))
                        .ToDictionary(x => x.Key, x => x.Value);
                    if (!calendario.Any())
                        return SemCalendario();
                    var horarioLoader = new HorarioLoader();
                    // The year runs from the earliest start of the first period (index 0) to the
                    // latest end of the third period (index 2) across all applications. Example:
                    // if one application starts on the 12th and another on the 10th, the year
                    // starts on the 10th.
                    var inicioAno = calendario.Values.Min(p => p[0].Item1);
                    var fimAno = calendario.Values.Max(p => p[2].Item2);
                    // A fixed order makes the later grouping and the Last/LastOrDefault picks
                    // repeatable, whatever order the loader returns.
                    var eventos = OrdemEstavel(horarioLoader.GetHorarios(inicioAno, fimAno, anoLetivo, true));
                    var cargos = OrdemEstavel(horarioLoader.GetCargos(inicioAno, fimAno, anoLetivo));
                    var aplicacoes = eventos.Concat(cargos)
                        .Select(e => Tuple.Create(e.FK_Turma, e.AplicacaoOrigem)).Distinct().ToList();
                    // If any application with lessons or duties has no valid calendar, generation
                    // stops with the same error as having no calendar at all.
                    if (aplicacoes.Any(t => !calendario.ContainsKey(CalendarioLetivo.AppCalendario(t.Item2))))
                        return SemCalendario();
                    var datas = CalendarioLetivo.Carregar(anoLetivo, calendario, aplicacoes);
                    var registos = Aulas(anoLetivo, eventos, datas);

                    EscolasAgrupamentoByTurmaLookup lookupEscolaAgrupamento;
                    // Cargos fills lookupEscolaAgrupamento, which GerarCompleto needs along with
                    // both record lists.
                    var registosCargos = Cargos(anoLetivo, cargos, datas, out lookupEscolaAgrupamento);

                    var antes = HorariosImportacaoService.GerarCompleto(anoLetivo, registos, registosCargos, lookupEscolaAgrupamento, user, ip, fimAno, necessidadeUntis);
                    ManchaHorariaEstadoService.GravarGeracao(anoLetivo, antes, user, ip);
                }
                return Result.FromOk();
            }
            catch (Exception ex)
            {
                // The exception is logged under the key ErroGeracaoAnoLetivo and the caller gets
                // only a generic message. The lock has already been released as the exception left
                // the lock block.
                HorariosImportacaoService.RegistarErro(anoLetivo, user, ip, ex, "ErroGeracaoAnoLetivo");
                return Result.FromError("Não foi possível gerar as manchas horárias a partir do ano letivo.");
            }
        }

        /// <summary>
        /// Importa o horário a partir do programa de horários (Untis) e gera as manchas horárias do ano letivo,
        /// com a necessidade de ajuste do Untis calculada a partir das aulas importadas.
        /// </summary>
        public static Result ImportarHorario(int anoLetivo, Func<Dictionary<AppItem, List<TuploAula>>> importar, string user, string ip)
        {
            // Import and generation share one lock hold, so no other holder of LockIdHorario can
            // change the timetable between the two steps.
            return ComHorarioBloqueado(importar, aulas =>
            {
                var necessidadeUntis = HorariosImportacaoService.NecessidadesDoUntis(
                    aulas, InovarServices.GLOBAL_.EscolaService.GetNIFEscolaComFallbackProfissional(1));
                return Gerar(anoLetivo, user, ip, necessidadeUntis);
            });
        }

        internal static Result ComHorarioBloqueado<T>(Func<T> importar, Func<T, Result> gerar)
        {
            lock (HorarioBaseManagerService.LockIdHorario)
            {
                var importado = importar();
                return gerar(importado);
            }
        }

        /// <summary>
        /// Sort keys are application, timetable id, teacher, shift and then assignment dates. A
        /// missing substitution reason sorts as 0. Ties keep input order because LINQ OrderBy is
        /// stable.
        /// </summary>
        internal static List<HorarioEvento> OrdemEstavel(List<HorarioEvento> eventos)
        {
            return eventos
                .OrderBy(e => (int)e.AplicacaoOrigem)
                .ThenBy(e => e.PK_Horario)
                .ThenBy(e => e.FK_Professor)
                .ThenBy(e => e.NumeroTurno)
                .ThenBy(e => e.Docente.Inicio).ThenBy(e => e.Docente.Fim)
                .ThenBy(e => e.Docente.IdMotivoSubstituicao ?? 0)
                .ToList();
        }

        /// <summary>
        /// Ocorrência que serve para calcular o horário de uma mancha: a última ocorrência sem motivo
        /// de substituição ou, não havendo, a última ocorrência.
        /// </summary>
        internal static HorarioEvento OcorrenciaDaMancha(List<HorarioEvento> ocorrencias)
        {
            // Groups built by GroupBy are never empty, so the fallback Last() always has an
            // element.
            return ocorrencias.LastOrDefault(e => !e.Docente.IdMotivoSubstituicao.HasValue) ?? ocorrencias.Last();
        }

        private static Result SemCalendario()
        {
            return Result.FromError("Configure as datas dos períodos do ano letivo (início do 1.º e fim do 3.º período) antes de gerar as manchas horárias.");
        }

        /// <summary>
        /// Agrega as aulas do horário em manchas, classifica a periodicidade de cada uma segundo o
        /// calendário, marca as semanas dadas por outro docente e os regressos e totais das substituições.
        /// </summary>
        private static List<ManchaHoraria> Aulas(int anoLetivo, List<HorarioEvento> eventos, CalendarioLetivo calendario)
        {
            // One group per recurring slot: the same application, class, discipline, teacher,
            // weekday, times and shift. Each group is sorted by date.
            var eventosPorChave = eventos
                .GroupBy(e => string.Join("#", (int)e.AplicacaoOrigem, e.FK_Turma, e.FK_Disciplina, e.FK_Professor, (int)e.Dia.DayOfWeek, e.HoraInicio, e.HoraTermo, e.NumeroTurno))
                .Select(g => g.OrderBy(e => e.Dia).ToList())
                .ToList();
            // Slot key for one concrete day that leaves out the teacher, so every teacher teaching
            // that slot on that day shares a key.
            string slot(HorarioEvento e, DateTime dia) => string.Join("#", (int)e.AplicacaoOrigem, e.FK_Turma, e.FK_Disciplina, e.NumeroTurno, dia.ToString("yyyyMMdd"), e.HoraInicio, e.HoraTermo);
            // Built on first use by outroDocente and then shared by every record in the loop.
            ILookup<string, int> docentesPorSlot = null;
            // One representative event per group goes in. The loop relies on registos[i] belonging
            // to eventosPorChave[i], so both must keep the same count and order.
            var registos = HorariosImportacaoService.ConstruirRegistosSemanaAulas(anoLetivo, eventosPorChave.Select(OcorrenciaDaMancha).ToList(), InovarServices.GLOBAL_.EscolaService.GetNIFEscolaComFallbackProfissional(1));
            for (int i = 0; i < registos.Count; i++)
            {
                var ocorrencias = eventosPorChave[i];
                var p = ocorrencias.Last();
                var dias = calendario.Dias(p.AplicacaoOrigem, p.FK_Turma);
                // Assignment periods with a MinValue start are treated as unknown and ignored.
                var periodos = ocorrencias.Where(e => e.Docente.Inicio > DateTime.MinValue)
                    .Select(e => Tuple.Create(e.Docente.Inicio.Date, e.Docente.Fim.Date)).Distinct().ToList();
                // True when someone other than this record's teacher teaches the same slot on day
                // d.
                Func<DateTime, bool> outroDocente = d => (docentesPorSlot ?? (docentesPorSlot = eventos.ToLookup(x => slot(x, x.Dia.Date), x => x.FK_Professor)))[slot(p, d)].Any(t => t != p.FK_Professor);
                // A day counts as a teaching day when it is in the class calendar and, if any
                // assignment periods are known, inside one of them.
                var periodicidade = PeriodicidadeDaAula(registos[i].DocenteAtribuido, Datas(ocorrencias), d => dias.Contains(d) && (!periodos.Any() || periodos.Any(t => d >= t.Item1 && d <= t.Item2)), outroDocente, calendario.Semestres(p.AplicacaoOrigem, p.FK_Turma));
                AplicarOcorrencias(registos[i], ocorrencias, periodicidade, periodos);
                // Weeks with no own lesson that another teacher covered can turn a weekly or
                // semester record into SemanalSubstituida.
                MarcarSemanasSubstituidas(registos[i], SemanasDadasPorOutro(Datas(ocorrencias), registos[i].IdDia, outroDocente));
            }
            // O titular provém da distribuição de serviço das ocorrências da mancha
            LookupDistribuicaoContainer distribuicao = null;
            // Maps each record back to its events so the titular function can find them.
            var ocorrenciasDaMancha = Enumerable.Range(0, registos.Count).ToDictionary(i => registos[i], i => eventosPorChave[i]);
            var titulares = new Dictionary<ManchaHoraria, int?>();
            Func<ManchaHoraria, int?> titularLetivo = m =>
            {
                if (titulares.TryGetValue(m, out int? t))
                    return t;
                // The distribution container is built only on the first titular request. Each
                // record's answer is cached in titulares.
                distribuicao = distribuicao ?? new LookupDistribuicaoContainer(anoLetivo, 0);
                // The timetable's titular is worked out per occurrence, and a value is kept only
                // when all occurrences agree.
                t = TitularComum(ocorrenciasDaMancha[m].Select(e =>
                    DocenteAssignmentBuilder.TitularDoHorario(
                        distribuicao.GetAtribuicaoAula(e.AplicacaoOrigem, e.FK_Professor, e.Dia, e.FK_Turma, e.FK_Disciplina, e.FK_GrupoOpcaoDisciplinar, e.FK_TipoDisciplina, e.NumeroTurno, 0, 0),
                        id => distribuicao.GetOfertaProfessorPorId(e.AplicacaoOrigem, id))));
                titulares[m] = t;
                return t;
            };
            // Regress and total substitution marks both use the same cached titular function.
            SubstituicoesGeracao.MarcarRegressos(registos, titularLetivo);
            SubstituicoesGeracao.MarcarTotais(registos, titularLetivo);
            return registos;
        }

        internal static Periodicidade PeriodicidadeDaAula(bool docenteAtribuido, List<DateTime> datas, Func<DateTime, bool> letivo, Func<DateTime, bool> outroDocente, List<Tuple<DateTime, DateTime>> semestres)
        {
            // Sem docente atribuído a aula é semanal
            if (!docenteAtribuido)
                return Periodicidade.Semanal;
            // Dates are classified first, then adjusted against the semester bounds using the
            // first and last dates; datas must be non-empty because First throws otherwise.
            return SemestreEvento.Classificar(PeriodicidadeEvento.Classificar(datas, letivo, outroDocente), datas.First(), datas.Last(), semestres);
        }

        internal static int? TitularComum(IEnumerable<int?> titularesDasOcorrencias)
        {
            var titulares = titularesDasOcorrencias.Distinct().ToList();
            // Example: [5, 5] gives 5, but [5, 5, null] gives null because null counts as its own
            // value. An empty input also gives null.
            return titulares.Count == 1 ? titulares[0] : null;
        }

        /// <summary>
        /// Limita os cargos (reduções de docente) aos dias e períodos do calendário.
        /// Um cargo sem ocorrências no seu período não é incluído.
        /// </summary>
        private static List<ManchaHoraria> Cargos(int anoLetivo, List<HorarioEvento> eventos,
            CalendarioLetivo calendario, out EscolasAgrupamentoByTurmaLookup lookupEscolaAgrupamento)
        {
            // The day key is DayOfWeek + 1 as text (Sunday "1", Monday "2"). The lookup below uses
            // registo.IdDia, so it matches only when IdDia uses the same numbering.
            var porChave =
                eventos.ToLookup(e => ChaveCargo((int)e.AplicacaoOrigem, e.FK_ProfessorActividadeNaoLectiva,
                    ((int)e.Dia.DayOfWeek + 1).ToString(), e.HoraInicio, e.HoraTermo));
            // The latest event of each key stands for the duty when the raw records are built.
            var registos = HorariosImportacaoService.ConstruirCargosCrusSemana(anoLetivo,
                porChave.Select(g => g.OrderBy(e => e.Dia).Last()).ToList(), out lookupEscolaAgrupamento);

            var registosDatados = new List<ManchaHoraria>();
            foreach (var registo in registos)
            {
                // Value throws if the date does not parse; Gerar catches it and the whole
                // generation fails.
                var inicio = HorarioBaseManagerService.ParseData(registo.DocenteDataInicio).Value;
                var fim = HorarioBaseManagerService.ParseData(registo.DocenteDataFim).Value;
                var ocorrencias = porChave[ChaveCargo(registo.AppItem, registo.FK_ProfessorActividadeNaoLectiva.GetValueOrDefault(), registo.IdDia, registo.HoraInicio, registo.HoraFim)]
                    .Where(e => e.Dia.Date >= inicio && e.Dia.Date <= fim).OrderBy(e => e.Dia).ToList();
                if (!ocorrencias.Any())
                    continue;
                var dias = calendario.Dias((AppItem)registo.AppItem, registo.FK_Turma);
                // Duties never count a day as given by another teacher.
                var periodicidade = PeriodicidadeEvento.Classificar(Datas(ocorrencias), d => dias.Contains(d) && d >= inicio && d <= fim, d => false);
                periodicidade = SemestreEvento.Classificar(periodicidade, ocorrencias.First().Dia.Date, ocorrencias.Last().Dia.Date, calendario.Semestres((AppItem)registo.AppItem, registo.FK_Turma));
                // An empty period list makes AplicarOcorrencias return before overwriting the
                // record's teacher dates.
                AplicarOcorrencias(registo, ocorrencias, periodicidade, new List<Tuple<DateTime, DateTime>>());
                registosDatados.Add(registo);
            }
            return registosDatados;
        }

        /// <summary>
        /// A duty without an activity id is keyed with 0, from GetValueOrDefault.
        /// </summary>
        private static string ChaveCargo(int appItem, int idProfessorActividade, string idDia, string horaInicio, string horaFim)
        {
            return string.Join("#", appItem, idProfessorActividade, idDia, horaInicio, horaFim);
        }

        private static List<DateTime> Datas(List<HorarioEvento> ocorrencias)
        {
            return ocorrencias.Select(e => e.Dia.Date).Distinct().ToList();
        }

        /// <summary>Preenche periodicidade, ocorrências, sala e período de relevância docente a partir dos eventos do horário.</summary>
        internal static void AplicarOcorrencias(ManchaHoraria m, List<HorarioEvento> ocorrencias, Periodicidade periodicidade,
            List<Tuple<DateTime, DateTime>> periodosDocente)
        {
            // Callers pass events sorted by date, so First and Last give the earliest and latest
            // day.
            m.EventoDocenteInicio = ocorrencias.First().Dia.ToString(FormatoData);
            m.EventoDocenteFim = ocorrencias.Last().Dia.ToString(FormatoData);
            m.Periodicidade = periodicidade.ToString();
            // Só quinzenais, únicas, irregulares e semanais com pausas detalham os dias
            m.Ocorrencias = periodicidade == Periodicidade.Quinzenal || periodicidade == Periodicidade.Unica || periodicidade == Periodicidade.Irregular || periodicidade == Periodicidade.SemanalComPausas
                ? string.Join(",", ocorrencias.Select(e => e.Dia.Date).Distinct().OrderBy(d => d).Select(d => d.ToString(FormatoData)))
                : null;
            // Most frequent room, with ties broken by ordinal order. Example: rooms A and B with
            // three events each gives A.
            m.Local = ocorrencias.GroupBy(e => e.Sala).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).First().Key;
            // Período de relevância do docente só com docente atribuído e períodos conhecidos
            if (!m.DocenteAtribuido || !periodosDocente.Any())
                return;
            // Assignment date is set equal to the earliest period start.
            m.DocenteDataInicio = periodosDocente.Min(p => p.Item1).ToString(FormatoData);
            m.DocenteDataFim = periodosDocente.Max(p => p.Item2).ToString(FormatoData);
            m.DocenteDataAtribuicao = m.DocenteDataInicio;
        }

        /// <summary>Segundas-feiras sem aulas próprias em que outro docente dá aulas da aula, para a periodicidade substituida.</summary>
        internal static List<DateTime> SemanasDadasPorOutro(List<DateTime> datas, string idDia, Func<DateTime, bool> outroDocente)
        {
            var semanas = new List<DateTime>();
            // No dates means no substituted weeks.
            if (!datas.Any())
                return semanas;
            var semanasComAulas = new HashSet<DateTime>(datas.Select(SemanaExportacao.Segunda));
            // Walks every Monday from the first to the last lesson week. Example: lessons in the
            // weeks of Mondays M1 and M3 only; for M2, the record's weekday is checked for another
            // teacher.
            for (var segunda = SemanaExportacao.Segunda(datas.Min()); segunda <= SemanaExportacao.Segunda(datas.Max()); segunda = segunda.AddDays(7))
                if (!semanasComAulas.Contains(segunda) && outroDocente(SemanaExportacao.DiaDaSemana(idDia, segunda)))
                    semanas.Add(segunda);
            return semanas;
        }

        /// <summary>Marca a periodicidade substituida nas manchas semanais ou semestrais com semanas dadas por outro docente.</summary>
        internal static void MarcarSemanasSubstituidas(ManchaHoraria m, List<DateTime> semanas)
        {
            // Records of any other periodicity, or with no substituted weeks, are left unchanged.
            if (!semanas.Any() || (m.Periodicidade != Periodicidade.Semanal.ToString() && m.Periodicidade != Periodicidade.Semestral.ToString()))
                return;
            m.Periodicidade = Periodicidade.SemanalSubstituida.ToString();
            // The occurrence list is replaced by the sorted Mondays of the substituted weeks.
            m.Ocorrencias = string.Join(",", semanas.OrderBy(d => d).Select(d => d.ToString(FormatoData)));
        }
    }
}
