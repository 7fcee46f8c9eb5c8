/*
 * Sends a student-registration payload to the registo_aluno web service and trims the payload to
 * the students that can be exported. SendNewStudents posts the JSON body. When the reply parses as
 * neither the success shape nor the error shape, and the call is not in test mode, it repeats the
 * post through a proxy endpoint. ClassificarAluno sorts each returned student into errors or
 * warnings and into the accepted or rejected set. Codes returned for numeric external numbers are
 * written to the local database in batches and copied onto the matching payload entries.
 * RemoverNaoExportaveis then prunes the same `data` object, which Resultado returns.
 */
using galnevex.Integrations.IGEFE.RCA.Common;
using galnevex.Integrations.IGEFE.RCA.Models;
using RestSharp;
using ServiceStack;
using System.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao
{
    public static class PreExportacao
    {
        public static Resultado SendNewStudents(
          JS_Aluno data)
        {
            // Defaults to the production endpoint.
            return SendNewStudents(data, false);
        }

        public static Resultado SendNewStudents(
          JS_Aluno data,
          bool testes)
        {
            // Each base URL comes from configuration and falls back to a fixed address when its
            // key is absent.
            RestClient restClient = new RestClient(testes
                ? ConfigurationManager.AppSettings["IGEFETestes:BaseUrl"] ?? "https://itetp24.igefe.mec.pt/"
                : ConfigurationManager.AppSettings["IGEFE:BaseUrl"] ?? "https://ws.igefe.mec.pt/");
            RestRequest restRequest = new RestRequest("ords/igefe/alunos/registo_aluno", Method.POST);
            restRequest.AddHeader("username", "<IGEFE_USERNAME>");
            restRequest.AddHeader("password", "<IGEFE_PASSWORD>");
            // RestSharp takes the timeout in milliseconds, so 1000000 allows about 16.7 minutes.
            restRequest.Timeout = 1000000;
            restRequest.RequestFormat = DataFormat.Json;
            restRequest.AddJsonBody(data);
            IRestResponse restResponse = restClient.Execute(restRequest);
            // The proxy retry builds a fresh request with the same headers and body. Test mode
            // never retries.
            if (restResponse != null &&
                !SharedFunctions.IsValidJson<JS_PreExportacaoResposta.InClass>(restResponse.Content) &&
                !SharedFunctions.IsValidJson<JS_PreExportacaoResposta.ErrorClass>(restResponse.Content) && !testes)
            {
                RestClient restClientProxy = new RestClient(ConfigurationManager.AppSettings["IGEFEProxy:BaseUrl"] ?? "https://services.proxy.example/");
                restRequest = new RestRequest("igefe/registo_alunos", Method.POST);
                restRequest.AddHeader("username", "<IGEFE_USERNAME>");
                restRequest.AddHeader("password", "<IGEFE_PASSWORD>");
                restRequest.Timeout = 1000000;
                restRequest.RequestFormat = DataFormat.Json;
                restRequest.AddJsonBody(data);
                restResponse = restClientProxy.Execute(restRequest);
            }
            // Whichever call ran last supplies the content parsed below.
            string content = restResponse.Content;
            List<string> erros = new List<string>();
            List<string> avisos = new List<string>();
            HashSet<string> rejeitados = new HashSet<string>();
            HashSet<string> aceites = new HashSet<string>();
            string erroNoTry = "";
            try
            {
                // If the content cannot be read as the success shape, the catch block tries the
                // error shape instead.
                JS_PreExportacaoResposta.InClass inClass = content.FromJson<JS_PreExportacaoResposta.InClass>();
                if (inClass != null)
                {
                    List<string> atualizacoes = new List<string>();
                    if (inClass.alunos.Any())
                    {
                        // Uses a lookup because several payload entries may share one external
                        // number, and each of them receives the returned code.
                        var lookup = data.p_alns.ToLookup(x => x.num_al_ext);
                        foreach (var al in inClass.alunos)
                        {
                            // A student returned twice can end up in both sets;
                            // RemoverNaoExportaveis keeps such a student.
                            if (ClassificarAluno(al, erros, avisos))
                                aceites.Add(al.num_al_ext);
                            else
                                rejeitados.Add(al.num_al_ext);

                            // The external number goes unquoted into the where clause, so only
                            // numeric values are written. Single quotes in the code are doubled.
                            if (!string.IsNullOrEmpty(al.num_al_ext) &&
                                !string.IsNullOrEmpty(al.cod_al_me) &&
                                Microsoft.VisualBasic.Information.IsNumeric(al.num_al_ext))
                            {
                                atualizacoes.Add("update i_identaluno set ID_IGEFE = '" + al.cod_al_me.Replace("'", "''") +
                                               "' where numeroprocesso = " + al.num_al_ext);
                                foreach (var aluno in lookup[al.num_al_ext])
                                    aluno.cod_al_me = al.cod_al_me;
                            }
                        }
                    }
                    if (atualizacoes.Any())
                    {
                        // Each list that GetSplittedList returns for size 100 is joined with ";"
                        // and run as one statement batch.
                        foreach (List<string> lote in new InovarServices.GLOBAL_.UtilService()
                                     .GetSplittedList<string>(atualizacoes, 100))
                            InovarMais.Core.SQL.X(InovarMais.Core.Shared.BdItem.BdIdent, string.Join(";", lote),
                                InovarMais.Core.SQL.EmptyParam);
                    }
                }
                else
                    erroNoTry = "Sem resposta válida do webservice registo_aluno.";
            }
            catch (Exception ex)
            {
                // When the error shape has messages, they are joined one per line as "code -
                // message". Otherwise the exception text is kept.
                JS_PreExportacaoResposta.ErrorClass errorClass = content.FromJson<JS_PreExportacaoResposta.ErrorClass>();
                if (errorClass == null)
                    erroNoTry = ex.ToString();
                else if (errorClass.messages == null)
                    erroNoTry = ex.ToString();
                else
                    erroNoTry = string.Join(System.Environment.NewLine, errorClass.messages.Select(x => x.cod_msg + " - " + x.msg));
            }
            // Also runs after a failure. In that case entries that arrived without cod_al_me are
            // removed, and entries that already had one stay.
            RemoverNaoExportaveis(data, rejeitados, aceites);
            return new Resultado()
            {
                Alunos = data,
                Erros = erros,
                Avisos = avisos,
                ErroNoTry = erroNoTry
            };
        }

        /// <summary>
        /// Collects the fifteen message fields and drops the empty ones. A res other than 200 files
        /// an error with every message and returns false. A 200 drops the two confirmation texts
        /// and files any remaining messages as a warning. For example, res 200 with only "Registo
        /// inserido" returns true and adds no warning.
        /// </summary>
        internal static bool ClassificarAluno(
          JS_PreExportacaoResposta.Aluno al,
          List<string> erros,
          List<string> avisos)
        {
            List<string> msgs = new List<string>()
      {
        al.msg1, al.msg2, al.msg3, al.msg4, al.msg5, al.msg6, al.msg7, al.msg8, al.msg9, al.msg10,
        al.msg11, al.msg12, al.msg13, al.msg14, al.msg15
      };
            msgs.RemoveAll(string.IsNullOrEmpty);
            if (al.res != 200)
            {
                erros.Add(al.num_al_ext + " - " + al.nome + System.Environment.NewLine + string.Join(System.Environment.NewLine, msgs));
                return false;
            }
            msgs.RemoveAll(x => x == "Registo atualizado" || x == "Registo inserido");
            if (msgs.Any())
                avisos.Add(al.num_al_ext + " - " + al.nome + System.Environment.NewLine + string.Join(System.Environment.NewLine, msgs));
            return true;
        }

        internal static void RemoverNaoExportaveis(
          JS_Aluno data,
          HashSet<string> rejeitados,
          HashSet<string> aceites)
        {
            // && binds before ||, so an entry is removed if it has no code, or if it was rejected
            // and never accepted.
            data.p_alns.RemoveAll(x => string.IsNullOrEmpty(x.cod_al_me) || rejeitados.Contains(x.num_al_ext) && !aceites.Contains(x.num_al_ext));
        }

        /// <summary>
        /// Alunos is the same object passed in, already pruned and updated with codes.
        /// </summary>
        public class Resultado
        {
            public JS_Aluno Alunos { get; set; }

            public List<string> Erros { get; set; }

            public List<string> Avisos { get; set; }

            public string ErroNoTry { get; set; }
        }
    }
}
