/*
 * Runs the scheduled and the manual exports of the RCA files for the fixed school. Iniciar starts
 * an hourly timer whose callback queues a background work item, restores the captured culture and
 * calls Verificar with the clock from Agora. Inside sending hours, Verificar takes one of two
 * paths, chosen by EnvioPorJanela. The window path sends every month since Setembro through
 * CorrerMeses. The batch path sends forced September and October runs plus daily, weekly and
 * previous-month lots through CorrerLotes. Both paths reread EstadoAutomaticaRca under a
 * non-blocking lock on IGEFEAlunosService.Geracao and save the attempt before sending, so attempt
 * limits survive a crash, while Executar checks a manual request with the same Validar and
 * EscolaNaoEnvia rules.
 */
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.IGEFE.Menu;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.DALIDENT;
using InovarDal.DataAcessFactorys;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using RestSharp;
using SubSonic;
using System;

namespace galnevex.Integrations.IGEFE.RCA
{
    /// <summary>
    /// Which files to generate for one year and month. A default instance asks for every file
    /// except Instrumentos, which is how the window, forced and previous-month sends build their
    /// requests.
    /// </summary>
    public class PedidoExportacaoRca
    {
        /// <summary>
        /// Ano and Mes name the calendar month. Validar requires Mes in 1..12, a month that is not
        /// in the future, and a school year that is not too early.
        /// </summary>
        public int Ano { get; set; }
        public int Mes { get; set; }
        public bool Alunos { get; set; } = true;
        public bool Matriculas { get; set; } = true;
        public bool Aulas { get; set; } = true;
        public bool Calendario { get; set; } = true;
        public bool Horarios { get; set; } = true;
        public bool Instrumentos { get; set; }
    }

    public static class IGEFERcaAutoExportService
    {
        /// <summary>
        /// Every lookup, licence check and send in this class uses this one school id.
        /// </summary>
        private const int IdEscola = 1;
        public const string UtilizadorLog = "Exportação Automática IGEFE";
        internal const string SufixoFicheiroZip = "IGEFE_V3.zip";
        private const string Software = "InovarAlunos 2.0";
        private const string AssemblySite = "EnsinoBasico";
        private const bool CompilacaoDebug = false;
        internal const DayOfWeek DiaEnvio = DayOfWeek.Monday;
        /// <summary>
        /// The counting day starts at this hour, not at midnight: InicioDoDia puts 01:30 in the
        /// previous day.
        /// </summary>
        internal const int HoraInicio = 2;
        /// <summary>
        /// JanelaDevida and Lote stop further sends once this many attempts fall in the same
        /// counting day.
        /// </summary>
        internal const int MaxTentativasPorDia = 3;
        /// <summary>
        /// On weekdays, sending is allowed from HoraInicioEnvio in the evening until just before
        /// HoraFimEnvio the next morning.
        /// </summary>
        internal const int HoraFimEnvio = 8;
        internal const int HoraInicioEnvio = 19;
        internal const bool TudoDiario = true;
        internal const bool FecharMesSoComSucesso = true;
        internal const bool ForcarSetembro = true;
        /// <summary>
        /// Setembro and Outubro are the months with forced sends. MesForcadoAEnviar allows those
        /// sends only while the date is not past SetembroForcadoAte, and this limit applies to
        /// October as well.
        /// </summary>
        internal static readonly DateTime Setembro = new DateTime(2026, 9, 1);
        internal static readonly DateTime Outubro = new DateTime(2026, 10, 1);
        internal static readonly DateTime SetembroForcadoAte = new DateTime(2026, 11, 30);
        internal const bool SoSetembro = true;
        internal const bool JanelaDesdeSetembro = true;
        /// <summary>
        /// Chooses between VerificarJanela and the batch path in Verificar. It is a static field
        /// rather than a const, so it can be changed at run time.
        /// </summary>
        internal static bool EnvioPorJanela = true;
        /// <summary>
        /// Days between completed window sends; JanelaDevida turns it into a lower bound on
        /// ConclusaoDiaria.
        /// </summary>
        internal const int DiasEntreEnvios = 1;
        internal static TimeSpan PrimeiroTick = TimeSpan.FromMinutes(1);
        internal static readonly TimeSpan IntervaloTicks = TimeSpan.FromHours(1);

        /// <summary>
        /// A non-null _timer marks the service as started. It is only assigned under the _arranque
        /// lock.
        /// </summary>
        private static System.Threading.Timer _timer;
        private static readonly object _arranque = new object();
        /// <summary>
        /// _urlBase and _cultura are captured once by Iniciar. NaoEnvia reads _urlBase, and
        /// VerificarAgora applies _cultura.
        /// </summary>
        private static string _urlBase;
        private static System.Globalization.CultureInfo _cultura;

        /// <summary>
        /// These delegates are the seams for state access, eligibility, sending and the clock. The
        /// scheduling logic calls only these, so it can be driven without a database or network.
        /// </summary>
        internal static Func<EstadoAutomaticaRca> LerEstado = EstadoAutomaticaRca.Ler;
        internal static Action<EstadoAutomaticaRca> GravarEstado = e => e.Gravar();
        internal static Func<DateTime, string> EscolaNaoEnviaHoje = NaoEnvia;
        internal static Func<LoteAutomatico, EstadoAutomaticaRca, bool, System.Collections.Generic.List<string>> CorrerLote = Correr;
        internal static Action<EstadoAutomaticaRca> CorrerOutubro = EnviarOutubro;
        internal static Func<System.Collections.Generic.List<string>> CorrerJanela = EnviarJanela;
        internal static Func<DateTime> Agora = () => DateTime.Now;

        public static void Iniciar(string urlBase)
        {
            lock (_arranque)
            {
                // A repeated call returns here, keeping the first urlBase and culture even when a
                // different URL is passed.
                if (_timer != null) return;
                _urlBase = urlBase;
                // The calling thread's culture is stored so that the background work later runs
                // with the same formatting.
                _cultura = System.Threading.Thread.CurrentThread.CurrentCulture;
                // Nunca inline: IGEFEAlunosService.Geracao é global por servidor e bloqueante.
                _timer = new System.Threading.Timer(delegate { Agendar(); }, null, PrimeiroTick, IntervaloTicks);
            }
        }

        private static void Agendar()
        {
            try
            {
                // The work goes through the ASP.NET host's background queue so the host tracks it.
                // The cancellation token is ignored.
                System.Web.Hosting.HostingEnvironment.QueueBackgroundWorkItem(
                    delegate (System.Threading.CancellationToken ct) { VerificarAgora(); });
            }
            catch (Exception ex)
            {
                // A failure to queue, such as running outside a hosted app domain, is logged so it
                // does not escape the timer callback.
                LogPermanenteFactory.Save("GLOBAL.asax", ex.ToString(), "IGEFERcaAutoExportService.Agendar");
            }
        }

        private static void VerificarAgora()
        {
            // Pool threads are reused, so the thread's own cultures are saved here and put back in
            // the finally block.
            System.Globalization.CultureInfo culturaAnterior = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Globalization.CultureInfo culturaUiAnterior = System.Threading.Thread.CurrentThread.CurrentUICulture;
            try
            {
                if (_cultura != null)
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = _cultura;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = _cultura;
                }
                // Every exception from a check or send is logged and swallowed. The next tick, one
                // IntervaloTicks later, tries again.
                Verificar(Agora());
            }
            catch (Exception ex)
            {
                LogPermanenteFactory.Save("GLOBAL.asax", ex.ToString(), "IGEFERcaAutoExportService.Verificar");
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culturaAnterior;
                System.Threading.Thread.CurrentThread.CurrentUICulture = culturaUiAnterior;
            }
        }

        /// <summary>
        /// Decides whether this tick sends anything and records the attempt and its outcome in
        /// EstadoAutomaticaRca. The state is read once without the lock as a cheap filter, then
        /// read again after the lock is taken, because another run may have sent in the meantime.
        /// </summary>
        internal static void Verificar(DateTime agora)
        {
            if (!HorarioDeEnvio(agora)) return;

            if (EnvioPorJanela)
            {
                VerificarJanela(agora);
                return;
            }

            EstadoAutomaticaRca estado = LerEstado();
            bool setembroAEnviar = SetembroAEnviar(estado, agora, true);
            bool outubroAEnviar = OutubroAEnviar(estado, agora, true);
            if (!setembroAEnviar && !outubroAEnviar) return;
            // Any non-null reason from the eligibility check skips the tick silently. The reason
            // itself is not logged.
            if (EscolaNaoEnviaHoje(agora) != null) return;

            // If a manual or earlier generation holds Geracao, this tick gives up at once instead
            // of waiting.
            if (!System.Threading.Monitor.TryEnter(IGEFEAlunosService.Geracao)) return;
            try
            {
                EstadoAutomaticaRca estadoAtual = LerEstado();
                LoteAutomatico lote = LoteAutomatico.Nenhum;
                bool setembro = SetembroAEnviar(estadoAtual, agora, true);
                bool outubro = OutubroAEnviar(estadoAtual, agora, true);
                if (lote == LoteAutomatico.Nenhum && !setembro && !outubro) return;

                // The attempt and the SetembroUltimaTentativa mark are saved before the long send.
                // A crash mid-send therefore still counts against MaxTentativasPorDia and blocks
                // another forced September attempt that day.
                bool tentar = lote != LoteAutomatico.Nenhum || setembro;
                if (tentar)
                    RegistarTentativa(estadoAtual, agora);
                if (setembro)
                    estadoAtual.SetembroUltimaTentativa = agora;
                GravarEstado(estadoAtual);

                try
                {
                    if (tentar)
                        RegistarResultado(estadoAtual, agora, lote,
                            CorrerLote(lote, estadoAtual, setembro));

                    // October goes out only after September has succeeded, meaning SetembroEnviado
                    // has moved to or past Setembro.
                    if (outubro && estadoAtual.SetembroEnviado >= Setembro)
                    {
                        estadoAtual.OutubroUltimaTentativa = agora;
                        GravarEstado(estadoAtual);
                        CorrerOutubro(estadoAtual);
                    }
                }
                finally
                {
                    // Grava o que se fez: se o IIS morrer a meio, os já enviados não voltam a sair.
                    GravarEstado(estadoAtual);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(IGEFEAlunosService.Geracao);
            }
        }

        /// <summary>
        /// Window path: it uses the same double check, lock and save-before-send order as
        /// Verificar. Only the ConclusaoDiaria and attempt fields decide whether it runs.
        /// </summary>
        private static void VerificarJanela(DateTime agora)
        {
            if (!JanelaDevida(LerEstado(), agora, DiasEntreEnvios)) return;
            if (EscolaNaoEnviaHoje(agora) != null) return;

            if (!System.Threading.Monitor.TryEnter(IGEFEAlunosService.Geracao)) return;
            try
            {
                EstadoAutomaticaRca estadoAtual = LerEstado();
                if (!JanelaDevida(estadoAtual, agora, DiasEntreEnvios)) return;

                RegistarTentativa(estadoAtual, agora);
                GravarEstado(estadoAtual);

                try
                {
                    // The day counts as done only when no envio lacked a response. Otherwise later
                    // ticks retry until the daily attempt limit is reached.
                    if (CorrerJanela().Count == 0)
                        estadoAtual.ConclusaoDiaria = agora;
                }
                finally
                {
                    GravarEstado(estadoAtual);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(IGEFEAlunosService.Geracao);
            }
        }

        /// <summary>
        /// With diasEntreEnvios 1, the threshold is today's start. For example, at Tuesday 10:00
        /// the start is Tuesday 02:00, so a completion at Tuesday 03:00 returns false. With 2, a
        /// completion since the previous day's start also returns false.
        /// </summary>
        internal static bool JanelaDevida(EstadoAutomaticaRca e, DateTime agora, int diasEntreEnvios)
        {
            DateTime inicio = InicioDoDia(agora);
            if (e.ConclusaoDiaria >= inicio.AddDays(-(diasEntreEnvios - 1))) return false;
            // Three attempts already made since today's start also stop the window until the next
            // counting day.
            if (e.UltimaTentativa >= inicio && e.TentativasNoDia >= MaxTentativasPorDia) return false;
            return true;
        }

        /// <summary>
        /// Builds one PeriodoAulas per month, from Setembro (or the month before the current one)
        /// up to and including the current month. For example, a current November gives September,
        /// October and November. If the current month starts before the first month, the list is
        /// empty.
        /// </summary>
        internal static System.Collections.Generic.List<PeriodoAulas> MesesAEnviar(
            PeriodoAulas corrente, bool desdeSetembro)
        {
            DateTime primeiro = desdeSetembro ? Setembro : corrente.Inicio.AddMonths(-1);
            var meses = new System.Collections.Generic.List<PeriodoAulas>();
            for (DateTime d = primeiro; d <= corrente.Inicio; d = d.AddMonths(1))
                meses.Add(PeriodoAulas.DoMes(d.Year, d.Month, corrente.Hoje));
            return meses;
        }

        /// <summary>
        /// Sends the months in order and collects every description that got no response. Manchas
        /// are generated for the first month and again whenever the school year changes: June then
        /// July switches from school year Y-1 to Y, so July is sent with true.
        /// </summary>
        internal static System.Collections.Generic.List<string> CorrerMeses(
            System.Collections.Generic.List<PeriodoAulas> meses,
            Func<PeriodoAulas, bool, ResultadoEnvio> enviarLote)
        {
            var semResposta = new System.Collections.Generic.List<string>();
            PeriodoAulas anterior = null;
            foreach (PeriodoAulas periodo in meses)
            {
                ResultadoEnvio resultado = enviarLote(periodo, anterior == null || AnoLetivo(periodo) != AnoLetivo(anterior));
                anterior = periodo;
                semResposta.AddRange(resultado.EnviosSemResposta);
                // After the first month whose alunos or matrículas went unanswered, later months
                // are not attempted.
                if (IGEFEAlunosService.AlunosOuMatriculasSemResposta(resultado)) break;
            }
            return semResposta;
        }

        private static System.Collections.Generic.List<string> EnviarJanela()
        {
            // O menu já faz isto antes de enviar; aqui não há menu.
            IgefeDisciplinasHelper.GarantirCarregadas();
            string versaoSoftware = VersaoSoftware(VersaoDoSite());

            // Each month gets a default request, meaning all files except instruments, sent under
            // the "janela" label.
            var meses = MesesAEnviar(PeriodoAulas.MesCorrente(), JanelaDesdeSetembro);

            return CorrerMeses(meses, (periodo, gerarManchas) => EnviarLote(periodo, new PedidoExportacaoRca(), versaoSoftware, "janela", gerarManchas));
        }

        /// <summary>
        /// Motivo pelo qual a escola não deve receber o ficheiro hoje, ou null.
        /// </summary>
        private static string NaoEnvia(DateTime agora)
        {
            // The current year and month with default files are passed through the same rules as a
            // manual request. The file checks therefore pass, and only the environment and date
            // rules can fail.
            string motivo = Validar(
                new PedidoExportacaoRca { Ano = agora.Year, Mes = agora.Month },
                agora, _urlBase, AnonimizadorBDs.JaCorreu(BdItem.Executar), CompilacaoDebug);
            if (motivo != null)
                return motivo;

            Version versao = VersaoDoSite();
            if (versao == null) return "Não foi possível obter a versão do InovarAlunos.";
            motivo = EscolaNaoEnvia(versao.Major);
            if (motivo != null)
                return motivo;

            int codigoAgrupamento;
            // The code must parse to a non-zero int, because EnviarLote converts it with
            // Convert.ToInt32.
            if (!int.TryParse(ResolveCodigoEscolaAgrupamento(IdEscola, AnoLetivo(agora.Year, agora.Month)), out codigoAgrupamento) || codigoAgrupamento == 0)
                return "Código de Escola/Agrupamento inválido.";
            return null;
        }

        private static System.Collections.Generic.List<string> Correr(
            LoteAutomatico lote, EstadoAutomaticaRca estado, bool setembro)
        {
            // O menu já faz isto antes de enviar; aqui não há menu.
            IgefeDisciplinasHelper.GarantirCarregadas();
            string versaoSoftware = VersaoSoftware(VersaoDoSite());

            return CorrerLotes(lote, estado, PeriodoAulas.MesCorrente(), setembro,
                (periodo, ficheiros, automatica, gerarManchas) => EnviarLote(periodo, ficheiros, versaoSoftware, automatica, gerarManchas));
        }

        /// <summary>
        /// Batch order: forced September first, then the daily or weekly lot for the current month,
        /// then the previous month if it is still open. The returned list holds what went
        /// unanswered, and RegistarResultado reads it to mark completion.
        /// </summary>
        internal static System.Collections.Generic.List<string> CorrerLotes(
            LoteAutomatico lote, EstadoAutomaticaRca estado, PeriodoAulas corrente, bool setembro,
            Func<PeriodoAulas, PedidoExportacaoRca, string, bool, ResultadoEnvio> enviarLote)
        {
            // Primeiro o setembro.
            ResultadoEnvio resultadoSetembro = setembro ? EnviarSetembro(estado, corrente, enviarLote) : null;

            var semResposta = new System.Collections.Generic.List<string>();
            if (lote == LoteAutomatico.Nenhum) return semResposta;
            // If September's alunos or matrículas went unanswered, both are reported, so
            // RegistarResultado leaves both the daily and the weekly marks untouched.
            if (resultadoSetembro != null && IGEFEAlunosService.AlunosOuMatriculasSemResposta(resultadoSetembro))
            {
                semResposta.Add("os alunos");
                semResposta.Add("as matrículas");
                return semResposta;
            }

            // Alunos and Matriculas keep their default true. A Diario lot sends only those two,
            // and DiarioESemanal adds calendar, timetables and lessons.
            var semana = new PedidoExportacaoRca
            {
                Calendario = lote == LoteAutomatico.DiarioESemanal,
                Horarios = lote == LoteAutomatico.DiarioESemanal,
                Aulas = lote == LoteAutomatico.DiarioESemanal
            };

            // Manchas are generated here only if September was not sent in this run. A September
            // that threw also gives null, so manchas are generated then.
            ResultadoEnvio resultado = enviarLote(corrente, semana,
                semana.Calendario ? "diário e semanal" : "diário", resultadoSetembro == null);
            semResposta.AddRange(resultado.EnviosSemResposta);
            if (!semana.Calendario || IGEFEAlunosService.AlunosOuMatriculasSemResposta(resultado))
                return semResposta;

            System.Collections.Generic.List<PeriodoAulas> meses = PeriodosAEnviar(corrente, estado.UltimoMesFechado);
            // A single entry means the previous month is already closed, so nothing more is sent.
            if (meses.Count == 1) return semResposta;

            PeriodoAulas anterior = meses[1];
            try
            {
                ResultadoEnvio resultadoAnterior;
                // When the previous month is September and September was just sent, its result is
                // reused instead of sending it twice.
                if (resultadoSetembro != null && anterior.Inicio == Setembro)
                    resultadoAnterior = resultadoSetembro;
                else
                {
                    resultadoAnterior = enviarLote(anterior, new PedidoExportacaoRca(), "mês anterior", AnoLetivo(anterior) != AnoLetivo(corrente));
                    semResposta.AddRange(resultadoAnterior.EnviosSemResposta);
                }
                bool anteriorOk = resultadoAnterior.EnviosSemResposta.Count == 0;
                // UltimoMesFechado advances only when the month is past its LimiteGravacao, had no
                // missing responses and reported Sucesso. Otherwise the month is sent again on the
                // next weekly lot.
                if (FechaMesAnterior(anterior) && anteriorOk && resultadoAnterior.Sucesso)
                    estado.UltimoMesFechado = anterior.Inicio;
            }
            catch (Exception ex)
            {
                LogPermanenteFactory.Save("GLOBAL.asax", ex.ToString(), "IGEFERcaAutoExportService.Correr");
                // The marker keeps the list non-empty, so RegistarResultado does not set
                // ConclusaoSemanal.
                semResposta.Add("o mês anterior");
            }
            return semResposta;
        }

        /// <summary>
        /// Sends the September month with all default files and manchas. SetembroEnviado is set to
        /// today only when every envio answered, which makes SetembroAEnviar false from then on.
        /// </summary>
        private static ResultadoEnvio EnviarSetembro(EstadoAutomaticaRca estado, PeriodoAulas corrente,
            Func<PeriodoAulas, PedidoExportacaoRca, string, bool, ResultadoEnvio> enviarLote)
        {
            try
            {
                ResultadoEnvio r = enviarLote(PeriodoAulas.DoMes(Setembro.Year, Setembro.Month, corrente.Hoje),
                    new PedidoExportacaoRca(), "forçado", true);
                // Com falhas, volta a tentar num próximo envio.
                if (r.EnviosSemResposta.Count == 0)
                    estado.SetembroEnviado = corrente.Hoje;
                return r;
            }
            catch (Exception ex)
            {
                LogPermanenteFactory.Save("GLOBAL.asax", ex.ToString(), "IGEFERcaAutoExportService.EnviarSetembro");
                // Returns null on exception, which CorrerLotes treats as September not having been
                // sent in this run.
                return null;
            }
        }

        /// <summary>
        /// Sends October without manchas. OutubroEnviado is set only when every envio answered, and
        /// exceptions are logged without rethrowing.
        /// </summary>
        private static void EnviarOutubro(EstadoAutomaticaRca estado)
        {
            try
            {
                // O menu já faz isto antes de enviar; aqui não há menu.
                IgefeDisciplinasHelper.GarantirCarregadas();
                string versaoSoftware = VersaoSoftware(VersaoDoSite());
                PeriodoAulas corrente = PeriodoAulas.MesCorrente();
                ResultadoEnvio r = EnviarLote(PeriodoAulas.DoMes(Outubro.Year, Outubro.Month, corrente.Hoje), new PedidoExportacaoRca(), versaoSoftware, "forçado", false);
                if (r.EnviosSemResposta.Count == 0)
                    estado.OutubroEnviado = corrente.Hoje;
            }
            catch (Exception ex)
            {
                LogPermanenteFactory.Save("GLOBAL.asax", ex.ToString(), "IGEFERcaAutoExportService.EnviarOutubro");
            }
        }

        /// <summary>
        /// Finds the loaded assembly named AssemblySite and returns its version, or null when no
        /// such assembly is loaded.
        /// </summary>
        private static Version VersaoDoSite()
        {
            System.Reflection.Assembly siteAssembly = System.Linq.Enumerable.FirstOrDefault(
                AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == AssemblySite);
            return siteAssembly == null ? null : siteAssembly.GetName().Version;
        }

        internal static string EtiquetaRegisto(string versaoSoftware, int mes)
        {
            // The month name always comes from pt-PT regardless of the thread culture. For
            // example, mes 3 gives "<versão> (RCA - março)".
            string nomeMes = System.Globalization.CultureInfo.GetCultureInfo("pt-PT").DateTimeFormat.GetMonthName(mes);
            return versaoSoftware + " (RCA - " + nomeMes + ")";
        }

        /// <summary>
        /// O envio manual: valida o pedido e inicia a exportação em segundo plano.
        /// </summary>
        public static Result Executar(PedidoExportacaoRca p, string ip, string urlBase)
        {
            try
            {
                // The manual path reads DateTime.Now directly rather than the Agora seam.
                DateTime agora = DateTime.Now;
                string motivo = Validar(p, agora, urlBase,
                    AnonimizadorBDs.JaCorreu(BdItem.Executar), CompilacaoDebug);
                if (motivo != null) return Result.FromError(motivo);

                Version versao = VersaoDoSite();
                if (versao == null) return Result.FromError("Não foi possível obter a versão do InovarAlunos.");
                motivo = EscolaNaoEnvia(versao.Major);
                if (motivo != null) return Result.FromError(motivo);

                // The period is built from the requested month alone, and the school year that
                // decides the agrupamento code comes from it.
                PeriodoAulas periodo = PeriodoAulas.DoMes(p.Ano, p.Mes);
                int anoLetivo = AnoLetivo(periodo);
                int codigoAgrupamento;
                if (!int.TryParse(ResolveCodigoEscolaAgrupamento(IdEscola, anoLetivo), out codigoAgrupamento) || codigoAgrupamento == 0)
                    return Result.FromError("Código de Escola/Agrupamento inválido.");

                string versaoSoftware = VersaoSoftware(versao);

                // Gerar e enviar levam vários minutos: por isso corre em segundo plano e o pedido volta já.
                Result<EstadoTarefa> iniciada = IgefeTarefasService.Iniciar("Exportar", anoLetivo, UtilizadorLog,
                    delegate
                    {
                        // This runs inside the task. The null label makes EnviarLote mark the send
                        // as not automatic, and manchas are generated through the default
                        // argument.
                        IgefeDisciplinasHelper.GarantirCarregadas();
                        ResultadoEnvio resultado = EnviarLote(periodo, p, versaoSoftware, null);
                        return new ResultadoTarefa
                        {
                            Sucesso = resultado.Sucesso,
                            Mensagem = IGEFEAlunosService.Relatorio(resultado.Linhas, false)
                        };
                    });
                // If the task service refuses to start, its message is returned as is and nothing
                // is logged.
                if (!iniciada.Ok) return Result.FromError(iniciada.Message);

                string nomeMes = IgefeExportacaoService.NomeMes(p.Mes) + " de " + p.Ano;
                LogPermanenteFactory.Save("IGEFE", "Exportação RCA automática pedida pelo Portal IGEFE (IP " + ip + "): "
                    + nomeMes + " - " + Ficheiros(p), "IGEFERcaAutoExportService.Executar");

                return Result.FromOk("Exportação RCA iniciada (" + nomeMes + ").");
            }
            catch (Exception ex)
            {
                LogPermanenteFactory.Save("IGEFE", ex.ToString(), "IGEFERcaAutoExportService.Executar");
                return Result.FromError("Não foi possível iniciar a exportação.");
            }
        }

        /// <summary>
        /// Motivo pelo qual o pedido não pode ser feito ou null. Função pura: a escola, a BD
        /// e o ambiente chegam como valores para que as regras possam ser testadas.
        /// </summary>
        internal static string Validar(PedidoExportacaoRca p, DateTime hoje, string urlBase,
            bool bdAnonimizada, bool compilacaoDebug)
        {
            // Checks run in a fixed order and the first failure wins, so request errors are
            // reported before environment errors.
            if (p == null) return "Pedido inválido.";
            if (p.Mes < 1 || p.Mes > 12) return "Mês inválido.";
            // For example, on a day in March of year Y, April of Y is rejected while December of
            // Y-1 is accepted.
            if (p.Ano > hoje.Year || (p.Ano == hoje.Year && p.Mes > hoje.Month))
                return "O mês indicado ainda não começou.";
            // The check uses the school year, not the calendar year: January to June count toward
            // the school year that began the previous calendar year.
            if (AnoLetivo(p.Ano, p.Mes) < 2026)
                return "Só é possível exportar a partir de " + 2026 + "/" + 2027 + ".";

            if (!p.Alunos && !p.Matriculas && !p.Aulas && !p.Calendario && !p.Horarios && !p.Instrumentos)
                return "Não indicou nenhum ficheiro.";

            if (bdAnonimizada) return "Não é possível enviar devido a ter dados anonimizados.";
            if (compilacaoDebug) return "Não é possível enviar a partir de uma compilação de desenvolvimento.";
            // A null urlBase is treated as empty and passes this check.
            if ((urlBase ?? "").IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Não é possível enviar a partir de localhost.";
            return null;
        }

        /// <summary>
        /// Checks, in order: automatic export switched on for the school, licence state, then the
        /// kind of school and the country. Each check returns its own reason.
        /// </summary>
        private static string EscolaNaoEnvia(int versaoMajor)
        {
            if (!EscolaService.IGEFE_CheckExportacaoAutomaticamente(IdEscola))
                return "A exportação automática IGEFE não está ativa nesta escola.";

            LicenseWebService licenseWebService = new LicenseWebService();
            LicenseWebService.LicenseEstado licenseEstado = licenseWebService.GetEstadoLicenca(IdEscola, versaoMajor);
            // The licence passes only when its state equals notused and LicencaValida is true.
            if (licenseEstado.Licenca.LicenseState != InovarMais.Core.Shared.LicenseWeb.State.notused || !licenseEstado.LicencaValida)
                return "A escola não tem licença válida.";

            EscolaService escolaService = new EscolaService();
            Escola escola = escolaService.TryGetDadosEscola(IdEscola);
            if (escolaService.VerificaEscolaPrivada(escola.CodigoEscola)
                || escola.Fk_Dre == 6 || escola.Fk_Dre == 7 // Pública - Região Autónoma dos Açores/Madeira
                || escola.EscolaE360
                || Culture.GetCountry() != Culture.Country.Portugal
                || Convert.ToString(escola.Nif) == "502741481")
                return "Esta escola não envia para o IGEFE (privada, Açores, Madeira, e360, fora de Portugal ou excluída).";
            return null;
        }

        internal static string VersaoSoftware(Version v)
        {
            // Minor is padded to three digits. For example, Version(2, 45, 0, 17) gives Software +
            // " (2.045 r17)".
            return Software + " (" + v.Major + "." + v.Minor.ToString("D3") + " r" + v.Revision + ")";
        }

        /// <summary>
        /// Entre as 19h e as 8h, sábados e domingos.
        /// </summary>
        internal static bool HorarioDeEnvio(DateTime agora)
        {
            if (agora.DayOfWeek == DayOfWeek.Saturday || agora.DayOfWeek == DayOfWeek.Sunday) return true;
            // On weekdays, 19:00 and 07:59 are inside the window, while 08:00 and 18:59 are not.
            return agora.Hour >= HoraInicioEnvio || agora.Hour < HoraFimEnvio;
        }

        internal static DateTime InicioDoDia(DateTime agora)
        {
            DateTime inicio = agora.Date.AddHours(HoraInicio);
            // For example, 01:30 on Tuesday maps to Monday 02:00, and 02:00 on Tuesday maps to
            // Tuesday 02:00.
            return agora >= inicio ? inicio : inicio.AddDays(-1);
        }

        /// <summary>
        /// Começo da semana, na segunda-feira. Com <paramref name="tudoDiario"/>, é o começo do dia.
        /// </summary>
        internal static DateTime InicioDaSemana(DateTime agora, bool tudoDiario)
        {
            DateTime inicio = InicioDoDia(agora);
            // Without tudoDiario, the loop walks back from the counting day's start to Monday.
            // Monday 01:00 therefore lands on the previous Monday 02:00, because its counting day
            // began on Sunday.
            if (tudoDiario) return inicio;
            while (inicio.DayOfWeek != DayOfWeek.Monday) inicio = inicio.AddDays(-1);
            return inicio;
        }

        /// <summary>
        /// Returns Nenhum when both the daily and the weekly marks are current, or when today's
        /// attempts are used up. Otherwise it returns DiarioESemanal if the weekly mark is stale,
        /// else Diario. With tudoDiario, the week starts at the counting day's start, so the weekly
        /// lot is due every day.
        /// </summary>
        internal static LoteAutomatico Lote(EstadoAutomaticaRca e, DateTime agora, bool tudoDiario)
        {
            DateTime inicioDoDia = InicioDoDia(agora);
            bool semanalPorConcluir = e.ConclusaoSemanal < InicioDaSemana(agora, tudoDiario);
            bool diarioPorConcluir = e.ConclusaoDiaria < inicioDoDia;

            if (!diarioPorConcluir && !semanalPorConcluir) return LoteAutomatico.Nenhum;
            if (e.UltimaTentativa >= inicioDoDia && e.TentativasNoDia >= MaxTentativasPorDia) return LoteAutomatico.Nenhum;

            return semanalPorConcluir ? LoteAutomatico.DiarioESemanal : LoteAutomatico.Diario;
        }

        internal static bool SetembroAEnviar(EstadoAutomaticaRca e, DateTime agora, bool forcar)
        {
            return MesForcadoAEnviar(e.SetembroEnviado, e.SetembroUltimaTentativa, Setembro, agora, forcar);
        }

        internal static bool OutubroAEnviar(EstadoAutomaticaRca e, DateTime agora, bool forcar)
        {
            return MesForcadoAEnviar(e.OutubroEnviado, e.OutubroUltimaTentativa, Outubro, agora, forcar);
        }

        /// <summary>
        /// Four conditions must all hold: forcing is on, no success stamped on or after the month's
        /// start, no attempt since today's start (one per day), and today not past
        /// SetembroForcadoAte.
        /// </summary>
        private static bool MesForcadoAEnviar(DateTime enviado, DateTime ultimaTentativa, DateTime mes, DateTime agora, bool forcar)
        {
            return forcar
                && enviado < mes
                && ultimaTentativa < InicioDoDia(agora)
                && agora.Date <= SetembroForcadoAte;
        }

        internal static void RegistarTentativa(EstadoAutomaticaRca e, DateTime agora)
        {
            // For example, with two attempts and the last at Tuesday 03:00, a call at Tuesday
            // 20:00 makes it three. A call at Wednesday 02:30 resets the count to one.
            e.TentativasNoDia = e.UltimaTentativa >= InicioDoDia(agora) ? e.TentativasNoDia + 1 : 1;
            e.UltimaTentativa = agora;
        }

        internal static void RegistarResultado(EstadoAutomaticaRca e, DateTime agora, LoteAutomatico lote,
            System.Collections.Generic.ICollection<string> semResposta)
        {
            if (lote == LoteAutomatico.Nenhum) return;
            // These texts must match what CorrerLotes adds. The daily mark needs only alunos and
            // matrículas answered, while the weekly mark needs an empty list.
            if (!semResposta.Contains("os alunos") && !semResposta.Contains("as matrículas"))
                e.ConclusaoDiaria = agora;
            if (lote == LoteAutomatico.DiarioESemanal && semResposta.Count == 0)
                e.ConclusaoSemanal = agora;
        }

        private static string Ficheiros(PedidoExportacaoRca p)
        {
            // Lists the requested files in a fixed order, used only for the manual request's log
            // line.
            var lista = new System.Collections.Generic.List<string>();
            if (p.Alunos) lista.Add("alunos");
            if (p.Matriculas) lista.Add("matrículas");
            if (p.Aulas) lista.Add("aulas");
            if (p.Calendario) lista.Add("calendário");
            if (p.Horarios) lista.Add("horários");
            if (p.Instrumentos) lista.Add("instrumentos");
            return string.Join(", ", lista);
        }

        internal static System.Collections.Generic.List<PeriodoAulas> PeriodosAEnviar(
            PeriodoAulas corrente, DateTime ultimoMesFechado)
        {
            // The current period always comes first. The previous one is added only while it is
            // later than UltimoMesFechado, and CorrerLotes reads it as element 1.
            var periodos = new System.Collections.Generic.List<PeriodoAulas> { corrente };
            PeriodoAulas anterior = corrente.Anterior();
            if (ultimoMesFechado < anterior.Inicio)
                periodos.Add(anterior);
            return periodos;
        }

        internal static bool FechaMesAnterior(PeriodoAulas anterior)
        {
            // A month can be closed only once the "today" it carries is past its LimiteGravacao.
            return anterior.Hoje > anterior.LimiteGravacao;
        }

        internal static int AnoLetivo(PeriodoAulas periodo)
        {
            return AnoLetivo(periodo.Inicio.Year, periodo.Inicio.Month);
        }

        internal static int AnoLetivo(int ano, int mes)
        {
            // Months 7 to 12 belong to the school year starting that calendar year, and months 1
            // to 6 to the one before. For example, month 6 of Y gives Y-1.
            return mes >= 7 ? ano : ano - 1;
        }

        private static ResultadoEnvio EnviarLote(PeriodoAulas periodo, PedidoExportacaoRca ficheiros, string versaoSoftware, string automatica, bool gerarManchas = true)
        {
            // All names and codes derive from the period's school year. For school year Y,
            // anoEscolar is Y, a hyphen and the last two digits of Y+1, and the file name is "A",
            // Y, the agrupamento code and SufixoFicheiroZip.
            int anoLetivo = AnoLetivo(periodo);
            string codigoAgrupamento = ResolveCodigoEscolaAgrupamento(IdEscola, anoLetivo);

            string anoEscolar = anoLetivo + "-" + (anoLetivo + 1).ToString().Substring(2);
            string ficheiroGerado = "A" + anoLetivo + codigoAgrupamento + SufixoFicheiroZip;

            // The send is stamped with the current time and a loopback IP. The automatic flag is
            // true for any non-null label, and the generated bytes returned through out are
            // discarded.
            return IGEFEAlunosService.Enviar(
                IdEscola,
                DateTime.Now,
                versaoSoftware,
                Convert.ToInt32(codigoAgrupamento),
                anoLetivo,
                anoEscolar,
                ficheiros.Alunos,
                ficheiros.Matriculas,
                ficheiros.Aulas,
                ficheiros.Calendario,
                ficheiros.Instrumentos,
                ficheiros.Horarios,
                periodo,
                ficheiroGerado,
                UtilizadorLog,
                Software,
                false,
                "127.0.0.1",
                EtiquetaRegisto(versaoSoftware, periodo.Mes),
                automatica != null,
                gerarManchas,
                out byte[] _);
        }

        /// <summary>
        /// Reads the agrupamento code stored for the school and school year. When no row exists, or
        /// the value is null, empty or "0", it falls back to the school's own CodigoEscola. Callers
        /// still parse the result as an int.
        /// </summary>
        internal static string ResolveCodigoEscolaAgrupamento(int idEscola, int ano)
        {
            System.Data.DataTable dt = InovarDal.DALENSINOBASICO.DB.Select(InovarDal.DALENSINOBASICO.ExportacaoIGEFE.Columns.CodigoEscolaAgrupamento)
                .From(InovarDal.DALENSINOBASICO.ExportacaoIGEFE.Schema)
                .Where(InovarDal.DALENSINOBASICO.ExportacaoIGEFE.Columns.Fk_Escola).IsEqualTo(idEscola)
                .And(InovarDal.DALENSINOBASICO.ExportacaoIGEFE.Columns.Ano).IsEqualTo(ano)
                .ExecuteDataSet().Tables[0];

            string codigoAgrupamento = null;
            if (dt.Rows.Count > 0)
                codigoAgrupamento = dt.Rows[0][InovarDal.DALENSINOBASICO.ExportacaoIGEFE.Columns.CodigoEscolaAgrupamento] as string;

            if (string.IsNullOrEmpty(codigoAgrupamento) || codigoAgrupamento == "0")
                codigoAgrupamento = new Escola(idEscola).CodigoEscola;

            return codigoAgrupamento;
        }
    }
}
