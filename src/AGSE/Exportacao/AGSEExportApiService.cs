/*
 * Sends schedule and lesson exports to the AGSE WebServices and checks that the base address can
 * be reached. Every send builds its headers from the config and from the unit and software
 * identifiers set in the constructor, gets a new correlation GUID, and posts to a fixed resource
 * path on a new RestClient. It then hands off to TryExecuteRequest, which turns exceptions, a
 * missing response and non-success statuses into a not-valid ValidationResult. Public overloads
 * serialize request objects; the internal ones post a JSON string unchanged. The fields are set
 * only in the constructors, so one instance can serve many sends.
 */
using galnevex.Integrations.Models;
using IgefeLIB.Models;
using IgefeLIB.Services;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Serviço para exportação de dados para a AGSE através dos WebServices
    /// </summary>
    public class AGSEExportApiService
    {
        private readonly AGSEExportApiConfig _config;
        private readonly string _organizationUnit;
        private readonly string _swName;
        private readonly string _swVersion;

        public AGSEExportApiService(
            string organizationUnit,
            string swName,
            string swVersion,
            bool testes = false)
        {
            _organizationUnit = organizationUnit;
            _swName = swName;
            _swVersion = swVersion;

            _config = testes ? AGSEExportApiConfig.Development() : AGSEExportApiConfig.Production();
            // Credentials come from CredentialManager for the InovarWS_AGSE program, using the
            // same test flag that chose the environment. They overwrite the ones in the freshly
            // built config.
            Credenciais credenciais = CredentialManager.GetCredencialPrograma(Credenciais.Programa.InovarWS_AGSE, testes);

            _config.Username = credenciais.UserName;
            _config.Password = credenciais.Password;
        }

        public AGSEExportApiService(
            string organizationUnit,
            string swName,
            string swVersion,
            AGSEExportApiConfig config)
        {
            _organizationUnit = organizationUnit;
            _swName = swName;
            _swVersion = swVersion;
            // The given config is stored by reference, not copied, so later changes the caller
            // makes to it apply to every following request.
            _config = config;
        }

        /// <summary>
        /// Tenta abrir ligação TCP + handshake TLS ao BaseUrl, para confirmar que o endereço é acessível.
        /// O resultado da operação vai na mensagem; o resultado devolve
        /// o tempo do teste de ligação.
        /// </summary>
        public ValidationResult<TimeSpan> TestConnectivity()
        {
            // A relative or malformed BaseUrl stops the test before any network work, reporting a
            // zero duration.
            if (!Uri.TryCreate(_config.BaseUrl, UriKind.Absolute, out Uri uri))
            {
                return ValidationResult<TimeSpan>.NotValidResult(
                    $"BaseUrl inválido: '{_config.BaseUrl}'",
                    TimeSpan.Zero);
            }

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    // Waits at most 10 seconds. A refused or failed connection makes Wait throw
                    // instead, and the catch below turns that into a not-valid result with the
                    // exception message. When BaseUrl has no port, Uri supplies the scheme
                    // default, e.g. 443 for https.
                    bool connected = tcp.ConnectAsync(uri.Host, uri.Port).Wait(TimeSpan.FromSeconds(10));
                    if (!connected)
                    {
                        return ValidationResult<TimeSpan>.NotValidResult(
                            $"Timeout a ligar a {uri.Host}:{uri.Port}",
                            sw.Elapsed);
                    }

                    // The TLS handshake runs only for https and checks the certificate against the
                    // host name; plain http stops after the TCP connect. Disposing the stream and
                    // client closes the connection, and the measured time covers both steps.
                    if (uri.Scheme == Uri.UriSchemeHttps)
                    {
                        using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                        {
                            ssl.AuthenticateAsClient(uri.Host);
                        }
                    }
                }
                return ValidationResult<TimeSpan>.ValidResult(sw.Elapsed);
            }
            catch (Exception ex)
            {
                return ValidationResult<TimeSpan>.NotValidResult(ex.Message, sw.Elapsed);
            }
        }

        /// <summary>
        /// Gera os dados da AGSE e tenta exportar o horario para a AGSE
        /// </summary>
        public ValidationResult<AGSEExportApiResult> SendSchedule(int anoLetivo)
        {
            // Generates the schedule for the given school year and sends it with today's date as
            // the export date.
            NasaScheduleRequest scheduleRequest = new NasaScheduleExportService().Generate(anoLetivo);
            return SendSchedule(scheduleRequest);
        }

        /// <summary>
        /// Tenta exportar o horario para a AGSE com o data pedida
        /// </summary>
        public ValidationResult<AGSEExportApiResult> SendSchedule(NasaScheduleRequest scheduleRequest)
        {
            return SendSchedule(scheduleRequest, DateTime.Today);
        }

        /// <summary>
        /// Tenta exportar o horario para a AGSE com o data pedida
        /// </summary>
        public ValidationResult<AGSEExportApiResult> SendSchedule(NasaScheduleRequest scheduleRequest, DateTime exportDate)
        {
            // Each call gets a new correlation ID, so repeating a send uses a different one.
            var headers = AGSEExportApiHeaders.BuildScheduleHeaders(_config, _organizationUnit, _swName, _swVersion, Guid.NewGuid().ToString(), exportDate);
            var request = new RestRequest("rbd/service-distribution", Method.POST)
                .SetNewtonSoftSerializer()
                .AddHeaders(headers)
                .AddJsonBody(scheduleRequest);

            var client = new RestClient(_config.BaseUrl);

            return TryExecuteRequest(client, request);
        }

        /// <summary>
        /// Gera os dados da AGSE e tenta exportar as aulas para a AGSE
        /// </summary>
        public ValidationResult<AGSEExportApiResult> SendLessons(DateTime referenceMonth, int anoLetivo)
        {
            PeriodoAulas periodo = PeriodoAulas.DoMes(referenceMonth.Year, referenceMonth.Month);
            // Builds a period covering the whole calendar month of referenceMonth, ignoring its
            // day and time. The month header is taken from that period rather than directly from
            // referenceMonth.
            NasaLessonRequest lessonRequest = new NasaLessonExportService().Generate(periodo, anoLetivo, null, false, null);
            return SendLessons(lessonRequest, anoLetivo, periodo.Mes);
        }

        /// <summary>
        /// Tenta exportar as aulas para a AGSE para o mes pedido
        /// </summary>
        public ValidationResult<AGSEExportApiResult> SendLessons(NasaLessonRequest lessonRequest, int anoLetivo, int mes)
        {
            // Lesson exports always use today's date as the export date, unlike the schedule
            // overload, which accepts one.
            var headers = AGSEExportApiHeaders.BuildLessonHeaders(_config, _organizationUnit, _swName, _swVersion, Guid.NewGuid().ToString(), DateTime.Today,
                anoLetivo,
                mes);
            var request = new RestRequest("nasa/lesson-data", Method.POST)
                .SetNewtonSoftSerializer()
                .AddHeaders(headers)
                .AddJsonBody(lessonRequest);

            var client = new RestClient(_config.BaseUrl);

            return TryExecuteRequest(client, request);
        }

        // ---- Envio do JSON, tal como foi gerado, sem passar pelo re-serializador ---------------------------------------------------
        internal ValidationResult<AGSEExportApiResult> SendSchedule(string json, DateTime exportDate)
        {
            // The JSON string goes out exactly as given, so its field names and formats must
            // already match what the service expects; only the headers are built here.
            var headers = AGSEExportApiHeaders.BuildScheduleHeaders(_config, _organizationUnit, _swName, _swVersion, Guid.NewGuid().ToString(), exportDate);

            return TryExecuteRequest(new RestClient(_config.BaseUrl), PedidoJson("rbd/service-distribution", headers, json));
        }

        internal ValidationResult<AGSEExportApiResult> SendLessons(string json, int anoLetivo, int mes)
        {
            // Uses the same headers as the public lesson overload, including today's date as the
            // export date.
            var headers = AGSEExportApiHeaders.BuildLessonHeaders(_config, _organizationUnit, _swName, _swVersion, Guid.NewGuid().ToString(), DateTime.Today,
                anoLetivo,
                mes);

            return TryExecuteRequest(new RestClient(_config.BaseUrl), PedidoJson("nasa/lesson-data", headers, json));
        }

        /// <summary>
        /// Builds a POST with the headers and the JSON text as the raw body. With
        /// ParameterType.RequestBody, RestSharp uses the parameter name, application/json, as the
        /// content type.
        /// </summary>
        internal static IRestRequest PedidoJson(string recurso, System.Collections.Generic.Dictionary<string, string> headers, string json)
        {
            var request = new RestRequest(recurso, Method.POST) { RequestFormat = DataFormat.Json }.AddHeaders(headers);
            request.AddParameter("application/json", json, ParameterType.RequestBody);
            return request;
        }


        /// <summary>
        /// RestSharp normally reports network failures as a response with StatusCode 0 and a
        /// ResponseStatus such as Error or TimedOut, not as an exception. The catch covers
        /// exceptions that do escape and returns no result object.
        /// </summary>
        private ValidationResult<AGSEExportApiResult> TryExecuteRequest(IRestClient client, IRestRequest request)
        {
            IRestResponse response = null;
            try
            {
                response = client.Execute(request);
            }
            catch (Exception ex)
            {
                return ValidationResult<AGSEExportApiResult>.NotValidResult(ex.Message, null);
            }

            if (response == null)
            {
                return ValidationResult<AGSEExportApiResult>.NotValidResult("Sem resposta", null);
            }

            // The body is parsed whatever the status, so on an error status the caller can still
            // read the service's Errors list and the raw response.
            AGSEExportApiResult result = new AGSEExportApiResult()
            {
                RawResponse = response,
                ParsedResponse = TryParseResponse(response.Content)
            };

            // Only 200 and 201 count as success; any other status, including other 2xx codes, is
            // reported as not valid.
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
            {
                return ValidationResult<AGSEExportApiResult>.ValidResult(result);
            }

            // For example, a 400 reply gives "BadRequest-Bad Request-Completed". A request that
            // got no HTTP reply shows StatusCode 0 followed by a ResponseStatus such as Error or
            // TimedOut.
            string resultMessage = $"{response.StatusCode}-{response.StatusDescription}-{response.ResponseStatus}";
            return ValidationResult<AGSEExportApiResult>.NotValidResult(resultMessage, result);
        }

        private static AGSEExportApiResponse TryParseResponse(string content)
        {
            // An empty or whitespace-only body leaves ParsedResponse null without calling the
            // parser.
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                // A body that is not valid JSON, such as an HTML page, throws a JsonException
                // subclass and also yields null. Other exception types are not caught here.
                return JsonConvert.DeserializeObject<AGSEExportApiResponse>(content);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
