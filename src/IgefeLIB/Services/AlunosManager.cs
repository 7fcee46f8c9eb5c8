/*
 * Posts RCA JSON files to one IGEFE resource each and turns the HTTP answer into a Resultado.
 * Every public method only names its resource path and hands off to Enviar. Enviar fetches the
 * credentials, picks the base URL, sends the body, and folds the service's messages and rejected
 * records into Msg. The testes flag selects both the credentials and the base URL, so the two
 * always target the same environment.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using IgefeLIB.Models;
using Newtonsoft.Json;
using RestSharp;

namespace IgefeLIB.Services
{
    /// <summary>Posts the RCA files (calendário, matrículas, instrumentos, horários, aulas) to the IGEFE web services.</summary>
    public partial class AlunosManager
    {
        /// <summary>
        /// Built-in base addresses, used only when the matching app setting is absent.
        /// </summary>
        internal const string Producao = "https://ws.igefe.mec.pt/";
        internal const string Testes = "https://itetp24.igefe.mec.pt/";

        public Resultado<RespostaEnvio> SetCalendarioEscolar(string json, bool testes)
        {
            return Enviar("ords/igefe/rca/calendario", json, testes);
        }

        public Resultado<RespostaEnvio> MatriculaAluno(string json, bool testes)
        {
            return Enviar("ords/igefe/rca/matriculas", json, testes);
        }

        public Resultado<RespostaEnvio> SetInstrumentosAvaliacao(string json, bool testes)
        {
            return Enviar("ords/igefe/rca/instrumentos", json, testes);
        }

        public Resultado<RespostaEnvio> SetHorariosEscola(string json, bool testes)
        {
            return Enviar("ords/igefe/rca/horarios", json, testes);
        }

        public Resultado<RespostaEnvio> AulasEscola(string json, bool testes)
        {
            return Enviar("ords/igefe/rca/aulas", json, testes);
        }

        /// <summary>
        /// An app setting, when present, overrides the built-in address for its environment.
        /// </summary>
        internal static string BaseUrl(bool testes)
        {
            return testes
                ? ConfigurationManager.AppSettings["IGEFETestes:BaseUrl"] ?? Testes
                : ConfigurationManager.AppSettings["IGEFE:BaseUrl"] ?? Producao;
        }

        private static Resultado<RespostaEnvio> Enviar(string recurso, string json, bool testes)
        {
            Credenciais credenciais = CredentialManager.GetCredencialPrograma(Credenciais.Programa.InovarWS_IGEFE, testes);
            var client = new RestClient(BaseUrl(testes));
            var request = new RestRequest(recurso, Method.POST);
            // The credentials travel as username and password headers, not in the body.
            request.AddHeader("username", credenciais.UserName);
            request.AddHeader("password", credenciais.Password);
            // RestSharp counts this timeout in milliseconds, so 1,000,000 is about 16.7 minutes.
            request.Timeout = 1000000;
            request.AddParameter("application/json", json, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);

            var resultado = new Resultado<RespostaEnvio> { StatusCode = ((int)response.StatusCode).ToString(), Msg = "" };
            // On a transport failure or a missing status, Success stays false, Dados stays null
            // and Msg holds the client's error message.
            if (response.ResponseStatus != ResponseStatus.Completed || (int)response.StatusCode == 0)
            {
                resultado.Msg = response.ErrorMessage ?? "";
                return resultado;
            }
            // A body that isn't valid JSON leaves Dados null, and the raw content then becomes the
            // message.
            try
            {
                resultado.Dados = JsonConvert.DeserializeObject<RespostaEnvio>(response.Content);
            }
            catch (JsonException)
            {
                resultado.Dados = null;
            }
            // Success reflects only status 200, so rejected records can still fill Msg. E.g. a 200
            // answer with records of res 200 and 400 gives Success true and Msg "chave - msg" for
            // the second record.
            resultado.Success = (int)response.StatusCode == 200;
            var mensagens = new List<string>();
            if (resultado.Dados != null)
            {
                if (resultado.Dados.messages != null)
                    mensagens.AddRange(resultado.Dados.messages.Select(m => m.cod_msg + " - " + m.msg));
                if (resultado.Dados.registos != null)
                    mensagens.AddRange(resultado.Dados.registos.Where(r => r.res != 200).Select(r => r.chave + " - " + r.msg));
            }
            else
            {
                mensagens.Add(response.Content ?? "");
            }
            // Blank messages are dropped and the rest are joined by newlines, so Msg is "" when
            // everything was accepted.
            resultado.Msg = string.Join(Environment.NewLine, mensagens.Where(m => !string.IsNullOrWhiteSpace(m)));
            return resultado;
        }
    }
}
