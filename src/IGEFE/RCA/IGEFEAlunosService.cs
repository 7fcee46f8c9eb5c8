/*
 * Builds a school's export files (students, enrolments, school calendar, assessment instruments,
 * lessons and timetables). GerarZip only packs them into a ZIP. The Enviar path sends each file,
 * then returns a report, a success flag and a ZIP of what it produced. Every generation and send
 * path in this class holds the shared Geracao lock, so in this process only one runs at a time;
 * GerarDados throws instead of waiting. Each send is a named closure, run in order by Executar or
 * ExecutarComParagem, which merge each ResultadoEnvio into a running total and refresh the log
 * record after every step. Timetables are queued before lessons, because lessons on the
 * ctx.UsaEduConnect path are restricted to the timetables accepted earlier in the same run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.IGEFE.RCA.Models;
using galnevex.Integrations.IGEFE.RCA.Common;
using galnevex.Integrations.IGEFE.RCA.Exportacao;
using IgefeLIB.Services;
using InovarDal.DataAcessFactorys;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions;
using ICSharpCode.SharpZipLib.Zip;
using ServiceStack;
using galnevex.Integrations.Models;

namespace galnevex.Integrations.IGEFE.RCA
{
    public static class IGEFEAlunosService
    {
        #region Nome dos ficheiros

        /// <summary>
        /// These names are the entries in the ZIP. The timetable name is also the template for
        /// weekly files: NomeFicheiroHorarios turns ".json" into "_yyyy-MM-dd.json", with the
        /// week's start date.
        /// </summary>
        private const string NOMEFICHEIRO_Alunos = "AlunosV25.json";
        private const string NOMEFICHEIRO_Matriculas = "MatriculasV25.json";
        private const string NOMEFICHEIRO_Calendario = "CalendariosV25.json";
        private const string NOMEFICHEIRO_Instrumentos = "InstrumentosV25.json";
        private const string NOMEFICHEIRO_Aulas = "AulasEscolaV25.json";
        private const string NOMEFICHEIRO_Horarios = "HorariosEscolaV25.json";

        #endregion

        /// <summary>
        /// Permite que a geração e o envio não corram em simultâneo.
        /// </summary>
        internal static readonly object Geracao = new object();

        #region Geração do ZIP (partilhada entre o IGEFE e o AGSE)

        /// <summary>
        /// Gera o ZIP com os ficheiros selecionados, sem os enviar, enquanto nenhuma outra geração ou envio está em curso.
        /// </summary>
        public static byte[] GerarZip(int idEscola, DateTime dataExp, string versaoSoftware, int codigoEscola,
            int anoEconomico, string anoLetivoText, bool fichAlunos, bool fichMatriculas, bool fichAulas, bool fichCalendario, bool fichInstrumentos, PeriodoAulas periodoAulas,
            string logUtilizadorIP, string sw, bool fichHorarios = false)
        {
            // A plain lock waits for any running generation or send to finish, unlike GerarDados,
            // which gives up at once.
            lock (Geracao)
            {
                return GerarZipSemBloqueio(idEscola, dataExp, versaoSoftware, codigoEscola, anoEconomico, anoLetivoText, fichAlunos, fichMatriculas, fichAulas, fichCalendario, fichInstrumentos, periodoAulas, logUtilizadorIP, sw, fichHorarios);
            }
        }

        /// <summary>
        /// Expects the caller to hold Geracao. It collects (entry name, JSON text) pairs for the
        /// selected files only and zips them without sending anything. Exceptions from the context
        /// or the generators reach the caller, so no partial ZIP is returned.
        /// </summary>
        private static byte[] GerarZipSemBloqueio(int idEscola, DateTime dataExp, string versaoSoftware, int codigoEscola,
            int anoEconomico, string anoLetivoText, bool fichAlunos, bool fichMatriculas, bool fichAulas, bool fichCalendario, bool fichInstrumentos,
            PeriodoAulas periodoAulas, string logUtilizadorIP, string sw, bool fichHorarios)
        {
            // The context carries the school's NIF, codes, export date, software name and version,
            // and the UsaEduConnect switch. Every generator below reads it.
            var ctx = ContextoExportacao.Criar(idEscola, versaoSoftware, codigoEscola, anoEconomico, sw);
            var ficheiros = new List<Tuple<string, string>>();

            if (fichAlunos || fichMatriculas)
            {
                // One ExpAluno run yields both files: Item1 is the students and Item2 the
                // enrolments. It runs once even when both are selected. The enrolments are zipped
                // as generated, without the code update and filtering that EnviarMatriculas
                // applies before sending.
                var alunosMatriculas = new ExpAluno(ctx).Generate();

                if (fichAlunos)
                    ficheiros.Add(Tuple.Create(NOMEFICHEIRO_Alunos, alunosMatriculas.Item1.ToJson()));
                if (fichMatriculas)
                    ficheiros.Add(Tuple.Create(NOMEFICHEIRO_Matriculas, alunosMatriculas.Item2.ToJson()));
            }

            if (fichCalendario)
                ficheiros.Add(Tuple.Create(NOMEFICHEIRO_Calendario, new ExpCalendarioEscolar(ctx).Generate().ToJson()));

            if (fichInstrumentos)
                ficheiros.Add(Tuple.Create(NOMEFICHEIRO_Instrumentos, new ExpInstrumentos(ctx).Generate().ToJson()));

            if (fichAulas || fichHorarios)
            {
                // Timetable blocks are regenerated only when lessons or timetables are wanted. On
                // failure, GerarManchas records only a line saying the saved blocks are used, and
                // this method does not read the returned ResultadoEnvio.
                GerarManchas(anoEconomico, logUtilizadorIP, "");
            }

            if (fichAulas)
            {
                // Null is passed for the accepted timetables because nothing was sent here. The
                // send path passes the list accepted earlier in the same run. Only the JSON
                // (Item1) is kept; the lesson count is dropped.
                ficheiros.Add(Tuple.Create(NOMEFICHEIRO_Aulas, JsonAulas(ctx, anoEconomico, anoLetivoText, periodoAulas, null).Item1));
            }

            if (fichHorarios)
            {
                // On the UsaEduConnect path this can add several entries, one per week, and none
                // when no week has a request.
                ficheiros.AddRange(JsonHorarios(ctx, anoEconomico, anoLetivoText));
            }

            return Zip(ficheiros);
        }

        #endregion

        /// <summary>
        /// Prepara os alunos e matrículas para serem enviados.
        /// </summary>
        /// <param name="idEscola">Id da escola na qual será feita a exportação (coluna "ng_nEscola" da vista "vew_CPTI_Estabelecimentos")</param>
        /// <param name="versaoSoftware">Versão atual do Inovar (Pode ser visualizado na página principal do CPTI no IGEFE), Exemplo: "v3.21.4.31"</param>
        /// <param name="codigoEscola">Código igual ao do IGEFE, Exemplo: 2601</param>
        /// <param name="anoEconomico">Ano econômico (coluna "nL_No" da vista "vew_Identificacoes_UnidadesOrganicas_AnosLetivos"), Exemplo "2019"</param>
        /// <param name="sw">Usar logótipo "galnevex" ou "inovar mais" no header do Excel, "galnevex" manda o logótipo antigo e "inovar mais" manda o logótipo novo, possibilidades: "galnevex" "inovar mais"</param>
        public static Tuple<JS_Aluno, JS_Matricula> GerarDados(int idEscola, string versaoSoftware, int codigoEscola, int anoEconomico, string sw)
        {
            // Monitor.TryEnter without a timeout returns false at once if another thread holds
            // Geracao. Busy callers therefore get GeracaoEmCursoException instead of blocking.
            if (!Monitor.TryEnter(Geracao))
            {
                throw new GeracaoEmCursoException();
            }
            // The try starts only after the lock is taken, so the finally never calls Monitor.Exit
            // on a lock this thread does not hold.
            try
            {
                var ctx = ContextoExportacao.Criar(idEscola, versaoSoftware, codigoEscola, anoEconomico, sw);
                return new ExpAluno(ctx).Generate();
            }
            finally
            {
                Monitor.Exit(Geracao);
            }
        }

        #region Construir Json de Aulas através da classe ExpAulasEscola ou Nasa Service

        /// <summary>
        /// Returns the lessons JSON and the number of lessons in it. EnviarAulas uses that count to
        /// skip sending when it is zero. The branch chosen by ctx.UsaEduConnect decides both the
        /// generator and how the count is read.
        /// </summary>
        private static Tuple<string, int> JsonAulas(ContextoExportacao ctx, int anoEconomico, string anoLetivoText, PeriodoAulas periodoAulas, IEnumerable<string> horariosAceites)
        {
            if (ctx.UsaEduConnect)
            {
                var request = new NasaLessonExportService().Generate(periodoAulas, anoEconomico, ctx.NIFUnidadeOrganica, true, horariosAceites);
                // A null Lessons list counts as 0 lessons, so an empty request is reported as "Sem
                // aulas" instead of being sent.
                return Tuple.Create(Newtonsoft.Json.JsonConvert.SerializeObject(request), request.Lessons?.Count ?? 0);
            }
            else
            {
                var expAulasEscola = new ExpAulasEscola();
                var dados = expAulasEscola.Generate(periodoAulas, anoEconomico, ctx.NIFUnidadeOrganica,
                    ctx.DataExportacao.To_ddmmyyyy_ZeroPadded(), ctx.Software, ctx.Versao, ctx.CodUnidadeOrganica,
                    anoLetivoText);
                // Null Escolas counts as 0, and each school with null PAula adds 0. For example,
                // schools with 3 lessons and with null PAula give 3.
                return Tuple.Create(JsonConvert.SerializeObject(dados), dados.Escolas?.Sum(x => x.PAula?.Count ?? 0) ?? 0);
            }
        }

        #endregion

        #region Construir Json horários através do ExpHorariosEscola ou Nasa Service

        /// <summary>
        /// Returns one or more (entry name, JSON) pairs for the ZIP. On the UsaEduConnect path,
        /// weeks are computed from today's date and weeks whose request is null are dropped. Each
        /// remaining week gets its own dated file name.
        /// </summary>
        private static List<Tuple<string, string>> JsonHorarios(ContextoExportacao ctx, int anoEconomico, string anoLetivoText)
        {
            if (ctx.UsaEduConnect)
            {
                return new NasaScheduleExportService().GenerateSemanas(anoEconomico, DateTime.Today).Where(x=> x.Item2 != null).Select(s =>
                    Tuple.Create(NomeFicheiroHorarios(s.Item1), JsonConvert.SerializeObject(s.Item2))).ToList();
            }
            else
            {
                var exp = new ExpHorariosEscola();
                // The out dictionary of timetables to mark is discarded, because building a ZIP
                // marks nothing as exported.
                var dados = exp.Generate(anoEconomico, ctx.DataExportacao.To_ddmmyyyy_ZeroPadded(), ctx.Software,
                    ctx.Versao, ctx.CodUnidadeOrganica, anoLetivoText, out var _);
                return new List<Tuple<string, string>>
                {
                    Tuple.Create(NOMEFICHEIRO_Horarios, JsonConvert.SerializeObject(dados))
                };
            }
        }

        #endregion

        #region Chamadas à geração de mancha horária

        /// <summary>
        /// Wraps ManchaHorariaAnoLetivoService.Gerar in a ResultadoEnvio so that it can run as one
        /// of the queued sends. A failed generation only adds a report line; Sucesso and
        /// SemResposta are left as the constructor set them, so the run goes on with the saved
        /// blocks.
        /// </summary>
        private static ResultadoEnvio GerarManchas(int anoLetivo, string utilizador, string ip)
        {
            var r = new ResultadoEnvio();
            var resultadoManchas = galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo.ManchaHorariaAnoLetivoService.Gerar(anoLetivo, utilizador, ip);

            if (!resultadoManchas.Ok)
            {
                r.Linhas.Add("Manchas horárias não geradas, seguem as gravadas: " + resultadoManchas.Message);
            }

            return r;
        }

        #endregion

        /// <summary>
        /// These texts both name a send in the report and identify it in EnviosSemResposta.
        /// AlunosOuMatriculasSemResposta compares against EnvioAlunos and EnvioMatriculas, so the
        /// Envio calls must pass these same constants for the stop check to work. EnvioManchas is
        /// left out of the "Não seguiram" message.
        /// </summary>
        internal const string EnvioCalendario = "o calendário";
        internal const string EnvioAlunos = "os alunos";
        internal const string EnvioMatriculas = "as matrículas";
        private const string EnvioManchas = "as manchas horárias";

        #region Redação do relatório (testável: texto puro, sem rede nem base)

        /// <summary>
        /// Labels a week from its start date: the given date and the date six days later, both as
        /// dd/MM/yyyy. The code does not check that the date is a Monday.
        /// </summary>
        private static string Semana(DateTime segunda)
        {
            return "semana de " + segunda.ToString("dd/MM/yyyy") + " a " + segunda.AddDays(6).ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Worked cases: (0,1) gives "nenhum horário enviado com sucesso."; (0,3) gives "nenhum dos
        /// 3 horários enviado com sucesso."; (2,3) gives "2 de 3 horários enviados com sucesso.";
        /// (1,1) gives "1 de 1 horário enviado com sucesso.". With (0,0) the text reads "nenhum dos
        /// 0 horários…".
        /// </summary>
        internal static string ResumoHorarios(int aceites, int total)
        {
            if (aceites == 0)
            {
                if (total != 1)
                {
                    return "nenhum dos " + total + " horários enviado com sucesso.";
                }
                return "nenhum horário enviado com sucesso.";
            }
            return aceites + " de " + total + (total == 1 ? " horário enviado" : " horários enviados") + " com sucesso.";
        }

        /// <summary>
        /// Builds the report lines for one week. recusados maps a refused timetable id to its
        /// reason, and every key is expected to be among the total timetables, because accepted is
        /// computed as total minus the refused count.
        /// </summary>
        internal static List<string> LinhasHorarios(string semana, int total, Dictionary<string, string> recusados)
        {
            var prefixo = "Horários - " + semana + ": ";
            // Groups refused ids by reason, so that each reason is stated once with all the ids it
            // applies to.
            var motivos = recusados.GroupBy(kv => kv.Value).ToList();
            var resumo = prefixo + ResumoHorarios(total - recusados.Count, total);

            // When everything was refused for a single reason, the output is one line with the
            // reason appended. For example, total 2, both refused with "x", gives "…: nenhum dos 2
            // horários enviado com sucesso: x". An empty week (total 0) has no reason group and
            // falls through.
            if (recusados.Count == total && motivos.Count == 1)
            {
                return new List<string> { resumo.TrimEnd('.') + ": " + motivos[0].Key };
            }

            // Otherwise the summary comes first, then one line per reason. For example, total 3
            // with only A refused for "x" gives "2 de 3 horários enviados com sucesso." followed
            // by "…recusado A: x".
            return new[] { resumo }
                .Concat(motivos.Select(e => prefixo + (e.Count() == 1 ? "recusado " : "recusados ") + string.Join(", ", e.Select(kv => kv.Key)) + ": " + e.Key))
                .ToList();
        }

        private static string NomeFicheiroHorarios(DateTime semana)
        {
            return NOMEFICHEIRO_Horarios.Replace(".json", "_" + semana.ToString("yyyy-MM-dd") + ".json");
        }

        #endregion

        #region Metodos Zipfile e Escrever em zip

        /// <summary>
        /// A null JSON adds no entry to the archive. The text is stored as UTF-8 bytes, and
        /// GetBytes writes no byte order mark.
        /// </summary>
        private static void AddAsJsonToZip(ZipOutputStream zip, string json, string filename)
        {
            if (json == null)
                return;
            byte[] arquivo_jsonByte = new UTF8Encoding().GetBytes(json);
            AddFileToZip(zip, arquivo_jsonByte, filename);
        }

        #endregion

        #region Envio para o IGEFE (algoritmo único)

        /// <summary>
        /// Redige o relatório da exportação a partir das linhas de estado.
        /// </summary>
        internal static string Relatorio(IEnumerable<string> linhas, bool emCurso)
        {
            // Called with emCurso true for the log updates during a run and at the start, and with
            // it false for the final report. A run that did not reach its end is also saved with
            // the "em curso" line.
            var relatorio = new StringBuilder();
            relatorio.AppendLine("Exportação RCA:");
            foreach (var linha in linhas)
            {
                relatorio.AppendLine(linha);
            }
            if (emCurso)
            {
                relatorio.AppendLine("Exportação em curso.");
            }
            return relatorio.ToString();
        }

        /// <summary>
        /// Executa cada envio na ordem em que vêm e acumula o resultado. Um envio que falhe não impede
        /// os seguintes, mas marca a exportação como não concluída, para nunca se confundir um falhanço
        /// com uma exportação bem-sucedida. Os ficheiros gerados até ao fim ficam no resultado mesmo com
        /// falhanços, para continuarem a seguir no ZIP.
        /// </summary>
        internal static void Executar(ResultadoEnvio total, IEnumerable<Tuple<string, Func<ResultadoEnvio>>> envios,
            Action<ResultadoEnvio> depoisDeCada, Action<string, Exception> aoFalhar)
        {
            // Sends run strictly in list order. This order matters: students and enrolments share
            // a lazily built tuple, and lessons read the timetables accepted before them.
            foreach (var envio in envios)
            {
                try
                {
                    var resultado = envio.Item2();
                    Juntar(total.Linhas, resultado.Linhas);
                    // The &= makes one failed send mark the whole export as failed; a later
                    // success cannot undo it.
                    total.Sucesso &= resultado.Sucesso;
                    // Files are kept even when a send failed, so rejected payloads still reach the
                    // ZIP.
                    total.Ficheiros.AddRange(resultado.Ficheiros);
                    if (resultado.SemResposta)
                    {
                        total.EnviosSemResposta.Add(envio.Item1);
                    }
                }
                catch (Exception ex)
                {
                    // An exception in one send is turned into a report line, and the loop moves on
                    // to the next send.
                    Juntar(total.Linhas, new[] { "Não foi possível exportar " + envio.Item1 + ": " + ex.Message });
                    total.Sucesso = false;
                    // A thrown send also counts as unanswered. If it was the students or the
                    // enrolments, ExecutarComParagem can then stop the remaining group.
                    total.EnviosSemResposta.Add(envio.Item1);
                    aoFalhar(envio.Item1, ex);
                }
                // Runs after every send, including failed ones, so the caller can save the partial
                // report after each step.
                depoisDeCada(total);
            }
        }

        /// <summary>
        /// Appends one send's lines to the total. Whenever both the total and the new lines are
        /// non-empty, it pads the total so that at least two blank lines sit between blocks.
        /// </summary>
        private static void Juntar(List<string> linhas, IEnumerable<string> novas)
        {
            var novasLinhas = novas.ToList();
            if (linhas.Any() && novasLinhas.Any())
            {
                // Os envios ficam separados por duas linhas em branco.
                for (int quantas = linhas.Reverse<string>().TakeWhile(string.IsNullOrEmpty).Count(); quantas < 2; quantas++)
                {
                    linhas.Add("");
                }
            }
            linhas.AddRange(novasLinhas);
        }

        /// <summary>
        /// Indica se os alunos ou as matrículas ficaram sem resposta.
        /// </summary>
        internal static bool AlunosOuMatriculasSemResposta(ResultadoEnvio total)
        {
            // Only these two sends are checked; a calendar or instruments send without a response
            // never triggers the stop.
            return total.EnviosSemResposta.Contains(EnvioAlunos) || total.EnviosSemResposta.Contains(EnvioMatriculas);
        }

        /// <summary>
        /// Como <see cref="Executar"/>, mas, quando se pede para parar, os restantes envios não seguem
        /// se os alunos ou as matrículas ficaram sem resposta.
        /// </summary>
        internal static void ExecutarComParagem(ResultadoEnvio total, IEnumerable<Tuple<string, Func<ResultadoEnvio>>> primeiros,
            IEnumerable<Tuple<string, Func<ResultadoEnvio>>> resto, bool parar, Action<ResultadoEnvio> depoisDeCada,
            Action<string, Exception> aoFalhar)
        {
            // The first group (calendar, students, enrolments) always runs in full. The stop can
            // only skip the remaining group.
            Executar(total, primeiros, depoisDeCada, aoFalhar);

            var seguintes = resto.ToList();
            // Skipping needs three things: the stop option set, something left to run, and
            // students or enrolments unanswered. Without the option, the rest runs whatever
            // happened.
            if (parar && seguintes.Any() && AlunosOuMatriculasSemResposta(total))
            {
                var nomes = seguintes.Select(e => e.Item1).ToList();
                // The timetable-block step is left out of the names shown, yet it is added to
                // EnviosSemResposta with the others below.
                Juntar(total.Linhas, new[]
                {
                    "Não seguiram " + string.Join(", ", nomes.Where(n => n != EnvioManchas)) +
                    ", porque não foi possível exportar os alunos ou as matrículas. Seguem na próxima tentativa."
                });
                total.Sucesso = false;
                total.EnviosSemResposta.AddRange(nomes);
                // One log update covers the whole skipped group, since none of its sends ran.
                depoisDeCada(total);
                return;
            }

            Executar(total, seguintes, depoisDeCada, aoFalhar);
        }

        /// <summary>
        /// Envia o calendário escolar. Um calendário sem escolas não é exportado.
        /// </summary>
        internal static ResultadoEnvio EnviarCalendario(JS_Calendario dados, Func<string, RespostaServico> enviar)
        {
            var r = new ResultadoEnvio();
            // An empty school list returns without calling the service and without a file. Only
            // the line is added, and Sucesso keeps its initial value.
            if (!dados.p_esc.Any())
            {
                r.Linhas.Add("Sem calendário para exportar.");
                return r;
            }

            r.Linhas.Add("Ficheiro de calendário gerado.");
            return EnviarJson(r, dados.ToJson(), NOMEFICHEIRO_Calendario, enviar);
        }

        /// <summary>
        /// Envia os alunos. Alunos sem identificação impedem a geração do ficheiro.
        /// </summary>
        internal static ResultadoEnvio EnviarAlunos(JS_Aluno dados, Func<JS_Aluno, PreExportacao.Resultado> enviar)
        {
            var r = new ResultadoEnvio();

            // Any student with an empty identification list blocks the whole file: the service is
            // never called and only the offending students are listed.
            var semIdentificacao = dados.p_alns.FindAll(x => !x.p_dis.Any());
            if (semIdentificacao.Count > 0)
            {
                r.Linhas.Add("Não é possível gerar o ficheiro devido ao(s) seguinte(s) aluno(s) não terem tipo/número de identificação ou NIF preenchido:");
                r.Linhas.AddRange(semIdentificacao.Select(x => x.num_al_ext + " - " + x.nome));
                r.Sucesso = false;
                return r;
            }

            var resultado = enviar(dados);

            // The file and the count come from the Alunos returned by the service, not from the
            // input. Distinct cod_al_me values are counted, so repeated codes count once.
            if (resultado.Alunos != null)
            {
                r.Ficheiros.Add(Tuple.Create(NOMEFICHEIRO_Alunos, resultado.Alunos.ToJson()));
                r.Linhas.Add("Ficheiro de alunos gerado com " +
                    resultado.Alunos.p_alns.Select(al => al.cod_al_me).Distinct().Count() + " registos.");
            }

            if (!string.IsNullOrEmpty(resultado.ErroNoTry) || resultado.Erros.Any())
            {
                r.Linhas.Add("Erros de preparação de envio de alunos:");
                if (!string.IsNullOrEmpty(resultado.ErroNoTry))
                    r.Linhas.Add(resultado.ErroNoTry);
                r.Linhas.AddRange(resultado.Erros);
                r.Sucesso = false;
            }

            // Only an ErroNoTry marks the send as unanswered. Plain Erros fail it but do not
            // trigger the stop of the remaining sends.
            if (!string.IsNullOrEmpty(resultado.ErroNoTry))
            {
                r.SemResposta = true;
            }

            // The two blank lines separate the warnings from the lines above, matching the spacing
            // Juntar puts between sends.
            if (resultado.Avisos.Any())
            {
                r.Linhas.Add("");
                r.Linhas.Add("");
                r.Linhas.Add("Avisos da preparação de envio de alunos:");
                r.Linhas.AddRange(resultado.Avisos);
            }

            return r;
        }

        internal static ResultadoEnvio EnviarInstrumentos(JS_Instrumento dados, Func<string, RespostaServico> enviar)
        {
            var r = new ResultadoEnvio();
            // Same rule as the calendar: with no schools there is no call and no file.
            if (!dados.p_esc.Any())
            {
                r.Linhas.Add("Sem instrumentos de avaliação para exportar.");
                return r;
            }

            r.Linhas.Add("Ficheiro de instrumentos de avaliação gerado.");
            return EnviarJson(r, dados.ToJson(), NOMEFICHEIRO_Instrumentos, enviar);
        }

        /// <summary>
        /// Atualiza os códigos dos alunos nas matrículas e retira as dos alunos que não foram
        /// exportados, antes de as enviar.
        /// </summary>
        internal static ResultadoEnvio EnviarMatriculas(Tuple<JS_Aluno, JS_Matricula> dados, Func<string, RespostaServico> enviar)
        {
            // Changes the enrolment object held by the caller. In Enviar it is the same lazily
            // built tuple that the students send used. Codes are updated first, then enrolments of
            // students not in the student list are removed.
            var dadosMatriculas = dados.Item2;
            dadosMatriculas.AtualizarCodigosAlunos(dados.Item1.p_alns);
            dadosMatriculas.RemoverAlunosNaoExportados(dados.Item1.p_alns);

            // The count is taken after the removal, so it reports what is actually sent.
            var total = dadosMatriculas.p_esc.Sum(esc => esc.p_alns.Count);
            return EnviarJson(new ResultadoEnvio
            {
                Linhas = { "Ficheiro de matriculas gerado com " + total + " registos." }
            }, dadosMatriculas.ToJson(), NOMEFICHEIRO_Matriculas, enviar);
        }

        /// <summary>
        /// Shared tail for the JSON sends: it overwrites Sucesso and SemResposta with the service
        /// response and keeps the JSON as a file whether or not it was accepted.
        /// </summary>
        private static ResultadoEnvio EnviarJson(ResultadoEnvio r, string json, string nomeFicheiro, Func<string, RespostaServico> enviar)
        {
            var resposta = enviar(json);
            r.Linhas.Add(resposta.Mensagem);
            r.Sucesso = resposta.Aceite;
            r.SemResposta = resposta.SemComunicacao;
            r.Ficheiros.Add(Tuple.Create(nomeFicheiro, json));
            return r;
        }

        /// <summary>
        /// Envia os horários numa chamada só e, se forem aceites, marca-os como exportados.
        /// </summary>
        internal static ResultadoEnvio EnviarHorariosIgefe(JS_HorariosEscola dados, Dictionary<int, string> aMarcar,
            Func<string, RespostaServico> enviar, Action<Dictionary<int, string>> marcar)
        {
            var r = new ResultadoEnvio();
            // The count is null-safe: null Escolas or null PHor lists count as 0. A total of 0
            // means no call and no file.
            var total = dados.Escolas?.Sum(x => x.PHor?.Count ?? 0) ?? 0;
            if (total == 0)
            {
                r.Linhas.Add("Sem horários para exportar.");
                return r;
            }

            var json = JsonConvert.SerializeObject(dados);
            var resposta = enviar(json);
            r.Sucesso = resposta.Aceite;
            r.SemResposta = resposta.SemComunicacao;
            r.Linhas.Add(r.Sucesso
                ? "Ficheiro de horários gerado e enviado com " + total + " registos."
                : "Erro ao exportar horários (" + total + " registos): " + resposta.Mensagem);
            r.Ficheiros.Add(Tuple.Create(NOMEFICHEIRO_Horarios, json));

            // Marking happens only after acceptance. A marking failure adds a line through
            // TentarMarcar but leaves Sucesso true, because the send itself succeeded.
            if (r.Sucesso)
            {
                TentarMarcar(r, () => marcar(aMarcar), "Horários enviados, mas não marcados como exportados: ");
            }
            return r;
        }

        internal static ResultadoEnvio EnviarAulas(string json, int numAulas, Func<string, RespostaServico> enviar)
        {
            var r = new ResultadoEnvio();
            // The count comes from JsonAulas; zero skips the call. The JSON is then not kept as a
            // file.
            if (numAulas == 0)
            {
                r.Linhas.Add("Sem aulas para exportar.");
                return r;
            }

            var resposta = enviar(json);
            r.Sucesso = resposta.Aceite;
            r.SemResposta = resposta.SemComunicacao;
            r.Linhas.Add(resposta.Aceite
                ? "Ficheiro de aulas gerado e enviado com " + numAulas + " registos."
                : "Erro ao exportar aulas (" + numAulas + " registos): " + resposta.Mensagem);
            r.Ficheiros.Add(Tuple.Create(NOMEFICHEIRO_Aulas, json));
            return r;
        }

        /// <summary>
        /// Envia cada semana no seu pedido e regista o envio. Um pedido que falhe fica registado no
        /// relatório e passa-se à semana seguinte. O que é marcado numa semana não volta a ser marcado
        /// nas seguintes. As semanas sem horários não têm pedido, e sem nenhuma é "Sem horários".
        /// </summary>
        internal static ResultadoEnvio EnviarSemanas(IEnumerable<Tuple<DateTime, NasaScheduleRequest, Dictionary<int, string>>> semanas,
            int anoLetivo, Func<string, DateTime, ValidationResult<AGSEExportApiResult>> enviar,
            Action<Dictionary<int, string>, List<ManchaHorariaEnvio>> registar)
        {
            // Each tuple is a week's start date, the request for that week (null when it has no
            // timetables) and a map from an int key to a timetable id to mark.
            var r = new ResultadoEnvio();
            var comPedido = semanas.Where(x => x.Item2 != null).ToList();
            if (!comPedido.Any())
            {
                r.Linhas.Add("Sem horários para exportar.");
                return r;
            }

            // Timetable ids already marked in an earlier week. They are excluded from later weeks'
            // marking so the same id is not marked twice.
            var marcados = new HashSet<string>();
            // seguidas counts the weeks that got an answer. Weeks whose send threw are not counted
            // and add nothing to the totals.
            int seguidas = 0, totalHorarios = 0, totalAceites = 0;

            foreach (var s in comPedido)
            {
                var semana = Semana(s.Item1);
                // All timetable ids in the week's request; this list is the denominator for the
                // week's report.
                var lista = s.Item2.SchoolSchedules.SelectMany(x => x.Schedules).Select(x => x.ScheduleId).ToList();

                Dictionary<string, string> recusados;
                try
                {
                    var json = JsonConvert.SerializeObject(s.Item2);
                    // The JSON is serialized once, outside the callback. The callback ignores its
                    // argument and sends that text, so the bytes sent and the bytes zipped are the
                    // same. EnviarSemana returns the refused ids with their reasons.
                    recusados = galnevex.Integrations.AGSE.Exportacao.NasaScheduleExportService.EnviarSemana(s.Item2, p =>
                    {
                        var resposta = enviar(json, s.Item1);
                        // The callback only notes a lost connection; acceptance is read from the
                        // refused map that EnviarSemana returns.
                        if (RespostaServico.DaAgse(resposta).SemComunicacao)
                        {
                            r.SemResposta = true;
                        }
                        return resposta;
                    });
                    // The file is added only when the week's send returned, so a week that threw
                    // has no entry in the ZIP.
                    r.Ficheiros.Add(Tuple.Create(NomeFicheiroHorarios(s.Item1), json));
                }
                catch (Exception ex)
                {
                    // A throwing week fails the export and counts as unanswered, then the loop
                    // moves on to the next week.
                    r.Linhas.Add("Horários - " + semana + ": não foi possível enviar: " + ex.Message);
                    r.Sucesso = false;
                    r.SemResposta = true;
                    continue;
                }

                var aceites = lista.Where(h => !recusados.ContainsKey(h)).ToList();
                r.Linhas.AddRange(LinhasHorarios(semana, lista.Count, recusados));

                // Only accepted timetables that no earlier week marked are sent to be marked.
                var aMarcar = s.Item3
                    .Where(kv => !recusados.ContainsKey(kv.Value) && !marcados.Contains(kv.Value))
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                // One record per timetable in the week, accepted or not, with Aceite recording
                // which.
                var registo = lista.Select(h => new ManchaHorariaEnvio
                {
                    AnoLetivo = anoLetivo,
                    IdHorario = h,
                    Semana = s.Item1,
                    Aceite = !recusados.ContainsKey(h)
                }).ToList();

                // marcados grows only when registering succeeded. After a failed registration, a
                // later week can try to mark the same ids again.
                if (TentarMarcar(r, () => registar(aMarcar, registo), "Horários - " + semana + ": não foi possível registar o envio: "))
                {
                    marcados.UnionWith(aMarcar.Values);
                }
                r.HorariosAceites.AddRange(aceites);
                seguidas += 1;
                totalHorarios += lista.Count;
                totalAceites += aceites.Count;
            }

            // The overall line appears only when more than one week got an answer. For example,
            // weeks of 4 and 3 timetables with one refused give "total das 2 semanas: 6 de 7
            // horários enviados com sucesso."
            if (seguidas > 1)
            {
                r.Linhas.Add("Horários - total das " + seguidas + " semanas: " + ResumoHorarios(totalAceites, totalHorarios));
            }

            // Any refused timetable fails the export, even when every request was answered.
            r.Sucesso &= totalAceites == totalHorarios;
            return r;
        }

        /// <summary>
        /// Runs a marking or registering action and turns its exception into a report line. It
        /// returns whether the action succeeded and never changes Sucesso.
        /// </summary>
        private static bool TentarMarcar(ResultadoEnvio r, Action marcar, string prefixo)
        {
            try
            {
                marcar();
                return true;
            }
            catch (Exception ex)
            {
                r.Linhas.Add(prefixo + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gera e envia os ficheiros selecionados (calendário, alunos, matrículas, instrumentos, manchas,
        /// horários e aulas), devolvendo o relatório, o sucesso e o ZIP com o que foi gerado.
        /// </summary>
        public static Tuple<string, bool, byte[]> EnviarFicheiros(int idEscola, DateTime dataExp, string versaoSoftware, int codigoEscola,
            int anoEconomico, string anoLetivoText, bool fichAlunos, bool fichMatriculas, bool fichAulas, bool fichCalendario, bool fichInstrumentos, bool fichHorarios, PeriodoAulas periodoAulas, string nomeFicheiroZIP,
            string utilizadorLog, string software, string enderecoIp = "127.0.0.1")
        {
            // Keeps the older signature, with test mode off.
            return EnviarFicheiros(idEscola, dataExp, versaoSoftware, codigoEscola, anoEconomico, anoLetivoText,
                fichAlunos, fichMatriculas, fichAulas, fichCalendario, fichInstrumentos, fichHorarios, periodoAulas, nomeFicheiroZIP, utilizadorLog, software,
                false, enderecoIp);
        }

        public static Tuple<string, bool, byte[]> EnviarFicheiros(int idEscola, DateTime dataExp, string versaoSoftware, int codigoEscola,
            int anoEconomico, string anoLetivoText, bool fichAlunos, bool fichMatriculas, bool fichAulas, bool fichCalendario, bool fichInstrumentos, bool fichHorarios, PeriodoAulas periodoAulas, string nomeFicheiroZIP,
            string utilizadorLog, string software, bool testes, string enderecoIp = "127.0.0.1", string versaoSoftwareLog = null)
        {
            // Public callers never use the stop option and always regenerate timetable blocks. The
            // final report is built with emCurso false.
            var r = Enviar(idEscola, dataExp, versaoSoftware, codigoEscola, anoEconomico, anoLetivoText,
                fichAlunos, fichMatriculas, fichAulas, fichCalendario, fichInstrumentos, fichHorarios, periodoAulas, nomeFicheiroZIP, utilizadorLog, software,
                testes, enderecoIp, versaoSoftwareLog, false, true, out var ficheiro);
            return Tuple.Create(Relatorio(r.Linhas, false), r.Sucesso, ficheiro);
        }

        /// <summary>
        /// O algoritmo único do envio; o utilizador e o endereço vão para o log e para as manchas
        /// horárias geradas aqui. <paramref name="pararSemAlunosEMatriculas"/> impede os restantes envios
        /// quando os alunos ou as matrículas ficaram sem resposta, e <paramref name="gerarManchas"/>
        /// indica se as manchas horárias são geradas antes dos horários e das aulas.
        /// </summary>
        internal static ResultadoEnvio Enviar(int idEscola, DateTime dataExp, string versaoSoftware, int codigoEscola,
            int anoEconomico, string anoLetivoText, bool fichAlunos, bool fichMatriculas, bool fichAulas, bool fichCalendario, bool fichInstrumentos, bool fichHorarios,
            PeriodoAulas periodoAulas, string nomeFicheiroZIP, string utilizadorLog, string software, bool testes,
            string enderecoIp, string versaoSoftwareLog, bool pararSemAlunosEMatriculas, bool gerarManchas, out byte[] ficheiro)
        {
            // Waits for any running generation or send to end instead of failing.
            lock (Geracao)
            {
                return EnviarFicheirosSemBloqueio(idEscola, dataExp, versaoSoftware, codigoEscola, anoEconomico, anoLetivoText,
                    fichAlunos, fichMatriculas, fichAulas, fichCalendario, fichInstrumentos, fichHorarios, periodoAulas, nomeFicheiroZIP, utilizadorLog, software,
                    testes, enderecoIp, versaoSoftwareLog, pararSemAlunosEMatriculas, gerarManchas, out ficheiro);
            }
        }

        /// <summary>
        /// Expects the caller to hold Geracao. Order of steps: create the log record, build the
        /// context, queue the selected sends, run them, zip the files, and in a finally always
        /// write the final log state.
        /// </summary>
        private static ResultadoEnvio EnviarFicheirosSemBloqueio(int idEscola, DateTime dataExp, string versaoSoftware, int codigoEscola,
            int anoEconomico, string anoLetivoText, bool fichAlunos, bool fichMatriculas, bool fichAulas, bool fichCalendario, bool fichInstrumentos, bool fichHorarios,
            PeriodoAulas periodoAulas, string nomeFicheiroZIP, string utilizadorLog, string software, bool testes,
            string enderecoIp, string versaoSoftwareLog, bool pararSemAlunosEMatriculas, bool gerarManchas, out byte[] ficheiro)
        {
            ficheiro = null;
            var codigoEscolaTexto = codigoEscola.ToString();
            // The log row is created before any work, with an "em curso" report, and idLog is
            // later passed to timetable marking. versaoSoftwareLog, when given, replaces the
            // version only in this log row.
            var idLog = IGEFERcaService.CriarLog(idEscola, anoEconomico, codigoEscolaTexto, versaoSoftwareLog ?? versaoSoftware, Relatorio(new string[0], true), nomeFicheiroZIP, enderecoIp, utilizadorLog);

            var r = new ResultadoEnvio();
            bool concluiu = false;
            try
            {
                ContextoExportacao ctx = null;
                try
                {
                    // A failure here is caught so that the log still gets a final report. ctx then
                    // stays null, and none of the queued closures run.
                    ctx = ContextoExportacao.Criar(idEscola, versaoSoftware, codigoEscola, anoEconomico, software);
                }
                catch (Exception ex)
                {
                    r.Linhas.Add("Não foi possível preparar a exportação: " + ex.Message);
                    r.Sucesso = false;

                    RegistarNoLogPermanente(utilizadorLog, ex.ToString(), "IGEFEAlunosService.EnviarFicheiros");
                }

                var servIgefe = new AlunosManager();
                // The AGSEExportApiService is only constructed if a timetable or lesson send on
                // the UsaEduConnect path asks for it.
                var servAgse = new Lazy<AGSEExportApiService>(() => new AGSEExportApiService(codigoEscolaTexto, software, versaoSoftware, testes));
                // Lazy so that students and enrolments are generated once and shared. The
                // enrolments send then sees the same tuple as the students send.
                var alunosEMatriculas = new Lazy<Tuple<JS_Aluno, JS_Matricula>>(() => new ExpAluno(ctx).Generate());
                // Filled by the timetables closure and read by the lessons closure. Timetables are
                // queued before lessons so this list is complete when lessons run.
                var horariosAceites = new List<string>();

                var primeiros = new List<Tuple<string, Func<ResultadoEnvio>>>();
                var resto = new List<Tuple<string, Func<ResultadoEnvio>>>();

                if (fichCalendario)
                    primeiros.Add(Envio(EnvioCalendario, () => EnviarCalendario(new ExpCalendarioEscolar(ctx).Generate(), json => RespostaServico.DoRca(servIgefe.SetCalendarioEscolar(json, testes)))));

                if (fichAlunos)
                    primeiros.Add(Envio(EnvioAlunos, () => EnviarAlunos(alunosEMatriculas.Value.Item1, dados => PreExportacao.SendNewStudents(dados, testes))));

                if (fichMatriculas)
                    primeiros.Add(Envio(EnvioMatriculas, () => EnviarMatriculas(alunosEMatriculas.Value, json => RespostaServico.DoRca(servIgefe.MatriculaAluno(json, testes)))));

                if (fichInstrumentos)
                    resto.Add(Envio("os instrumentos de avaliação", () => EnviarInstrumentos(new ExpInstrumentos(ctx).Generate(), json => RespostaServico.DoRca(servIgefe.SetInstrumentosAvaliacao(json, testes)))));

                if (fichAulas || fichHorarios)
                {
                    if (gerarManchas)
                    {
                        // Queued ahead of timetables and lessons, so both run after the blocks are
                        // regenerated with the real user and address.
                        resto.Add(Envio(EnvioManchas, () => GerarManchas(anoEconomico, utilizadorLog, enderecoIp)));
                    }
                }

                if (fichHorarios)
                {
                    resto.Add(Envio("os horários", () =>
                    {
                        // Without UsaEduConnect, all timetables go in a single request. The out
                        // map lists what to mark as exported once the request is accepted.
                        if (!ctx.UsaEduConnect)
                        {
                            var expHorariosEscola = new ExpHorariosEscola();
                            var dados = expHorariosEscola.Generate(anoEconomico, ctx.DataExportacao.To_ddmmyyyy_ZeroPadded(), ctx.Software,
                                ctx.Versao, ctx.CodUnidadeOrganica, anoLetivoText, out Dictionary<int, string> aMarcar);
                            return EnviarHorariosIgefe(dados, aMarcar, json => RespostaServico.DoRca(servIgefe.SetHorariosEscola(json, testes)), ids =>
                                Marcar(() => galnevex.Integrations.AGSE.HorarioBaseManagerService.MarcarExportados(ids, idLog), utilizadorLog));
                        }
                        var agse = servAgse.Value;
                        var userIp = InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(utilizadorLog, enderecoIp, 250);
                        var nasaHorario = new NasaScheduleExportService();
                        // Weeks are computed from today's date. EnviarSemanas drops those without
                        // a request.
                        var expHorarios = nasaHorario.GenerateSemanas(anoEconomico, DateTime.Today);
                        var resultado = EnviarSemanas(expHorarios, anoEconomico,
                            (json, semana) => agse.SendSchedule(json, semana),
                            (aMarcar, registo) => Marcar(() => galnevex.Integrations.AGSE.HorarioBaseManagerService.RegistarEnvios(aMarcar, registo, idLog, userIp), utilizadorLog));
                        // Passes the accepted ids to the lessons send that follows in the same
                        // run.
                        horariosAceites.AddRange(resultado.HorariosAceites);
                        return resultado;
                    }));
                }

                if (fichAulas)
                {
                    resto.Add(Envio("as aulas", () =>
                    {
                        // With timetables not selected, or none accepted, the list passed here is
                        // empty.
                        var aulasJson = JsonAulas(ctx, anoEconomico, anoLetivoText, periodoAulas, horariosAceites);
                        if (!ctx.UsaEduConnect)
                        {
                            return EnviarAulas(aulasJson.Item1, aulasJson.Item2,
                                json => RespostaServico.DoRca(servIgefe.AulasEscola(json, testes)));
                        }
                        // On the UsaEduConnect path, lessons are sent for the month in
                        // periodoAulas.Mes.
                        return EnviarAulas(aulasJson.Item1, aulasJson.Item2,
                            json => RespostaServico.DaAgse(servAgse.Value.SendLessons(json, anoEconomico, periodoAulas.Mes)));
                    }));
                }

                if (ctx != null)
                {
                    // Each step's log update uses emCurso true. A send that throws also goes to
                    // the permanent log with its exception text.
                    ExecutarComParagem(r, primeiros, resto, pararSemAlunosEMatriculas,
                        t => AtualizarRegisto(idLog, Relatorio(t.Linhas, true), false, null, utilizadorLog),
                        (nome, ex) => RegistarNoLogPermanente(utilizadorLog, nome + ": " + ex, "IGEFEAlunosService.EnviarFicheiros"));
                }
                else
                {
                    // With no context, nothing is sent, and every queued send is recorded as
                    // unanswered.
                    r.EnviosSemResposta.AddRange(primeiros.Concat(resto).Select(e => e.Item1));
                }

                // The ZIP holds the files of every send that produced one, including rejected
                // ones.
                ficheiro = Zip(r.Ficheiros);
                concluiu = true;
            }
            finally
            {
                // Success is saved only when the run reached its end. If an exception escaped, the
                // report keeps the "em curso" line, and ficheiro is saved as it then stood, which
                // may be null.
                AtualizarRegisto(idLog, Relatorio(r.Linhas, !concluiu), r.Sucesso && concluiu, ficheiro, utilizadorLog);
            }
            return r;
        }

        private static Tuple<string, Func<ResultadoEnvio>> Envio(string nome, Func<ResultadoEnvio> envio)
        {
            return Tuple.Create(nome, envio);
        }

        /// <summary>
        /// The action returns the timetable ids it left unmarked because they changed during the
        /// send; these are logged as pending. An exception is logged and rethrown, so TentarMarcar
        /// adds it to the report.
        /// </summary>
        private static void Marcar(Func<List<string>> marcar, string utilizador)
        {
            try
            {
                var porMarcar = marcar();
                if (porMarcar.Any())
                {
                    RegistarNoLogPermanente(utilizador, "Horários alterados durante o envio, ficam pendentes: " + string.Join(", ", porMarcar), "IGEFEAlunosService.EnviarFicheiros.MarcarExportados");
                }
            }
            catch (Exception ex)
            {
                RegistarNoLogPermanente(utilizador, ex.ToString(), "IGEFEAlunosService.EnviarFicheiros.MarcarExportados");
                throw;
            }
        }

        /// <summary>
        /// A failed log update is only written to the permanent log, so it never aborts or fails
        /// the export.
        /// </summary>
        private static void AtualizarRegisto(int idLog, string relatorio, bool sucesso, byte[] ficheiro, string utilizador)
        {
            try
            {
                IGEFERcaService.AtualizarLog(idLog, relatorio, sucesso, ficheiro, utilizador);
            }
            catch (Exception ex)
            {
                RegistarNoLogPermanente(utilizador, ex.ToString(), "IGEFEAlunosService.EnviarFicheiros.AtualizarLog");
            }
        }

        /// <summary>
        /// Every exception from saving is swallowed, so logging can never break the caller.
        /// </summary>
        private static void RegistarNoLogPermanente(string utilizador, string texto, string origem)
        {
            try
            {
                LogPermanenteFactory.Save(utilizador, texto, origem);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Auxiliares

        private static void AddFileToZip(ZipOutputStream zip, byte[] bfile, String filename)
        {
            // A null byte array adds no entry. Each entry is stamped with the local time of
            // zipping.
            if (bfile == null)
                return;
            ZipEntry entry = new ZipEntry(filename);
            entry.DateTime = DateTime.Now;

            zip.PutNextEntry(entry);
            zip.Write(bfile, 0, bfile.Length);
            zip.CloseEntry();
        }

        /// <summary>
        /// Builds the archive in memory. An empty list still gives a valid archive with no entries.
        /// </summary>
        private static byte[] Zip(IEnumerable<Tuple<string, string>> ficheiros)
        {
            using (var outputMemStream = new MemoryStream())
            {
                using (var zipStream = new ZipOutputStream(outputMemStream))
                {
                    // Disposing the zip stream must leave the MemoryStream open, because ToArray
                    // is read after that using block ends.
                    zipStream.IsStreamOwner = false;
                    // Level 9 is SharpZipLib's highest compression level.
                    zipStream.SetLevel(9);
                    foreach (var ficheiro in ficheiros)
                    {
                        AddAsJsonToZip(zipStream, ficheiro.Item2, ficheiro.Item1);
                    }
                    // Finish writes the archive's central directory. Without it, the bytes read
                    // after this block would not form a complete ZIP.
                    zipStream.Finish();
                }
                return outputMemStream.ToArray();
            }
        }

        #endregion
    }
}
