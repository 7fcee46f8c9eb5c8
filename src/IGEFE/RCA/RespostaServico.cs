/*
 * Translates RCA and AGSE replies into three outcomes for the shared send loop: accepted, rejected
 * with a message, or no communication. Each factory builds a RespostaServico from one service's
 * result type, so callers only need to read Aceite, Mensagem and SemComunicacao.
 */
using System;
using IgefeLIB.Models;

namespace galnevex.Integrations.IGEFE.RCA
{
    // Resposta de qualquer serviço (RCA ou AGSE) já traduzida para o ciclo comum do envio.
    internal class RespostaServico
    {
        internal bool Aceite;
        internal string Mensagem;
        internal bool SemComunicacao;

        internal static RespostaServico DoRca(Resultado<RespostaEnvio> r)
        {
            if (r.Success)
            {
                // A successful call that still carries a message counts as not accepted, even
                // though communication worked.
                return new RespostaServico { Aceite = string.IsNullOrEmpty(r.Msg), Mensagem = r.Msg };
            }

            // A failure that carries data, a message and a non-server status is a genuine
            // rejection by RCA.
            if (r.Dados != null && !string.IsNullOrEmpty(r.Msg) && !ErroDeServidor(r.StatusCode))
            {
                return new RespostaServico { Mensagem = r.Msg };
            }

            // Anything else is treated as lost communication; for example, an empty message with
            // status 503 gives the default text ending in " (503).".
            return new RespostaServico
            {
                SemComunicacao = true,
                Mensagem = string.IsNullOrEmpty(r.Msg)
                    ? "Não foi possível comunicar com o RCA" + (string.IsNullOrEmpty(r.StatusCode) ? "." : " (" + r.StatusCode + ").")
                    : r.Msg
            };
        }

        // O estado 0 (timeout/falha de ligação) e os erros de servidor (500, 502...) contam
        // ambos como falta de comunicação.
        private static bool ErroDeServidor(string estado)
        {
            System.Net.HttpStatusCode http;

            // The status text must parse as an HttpStatusCode, by name or by number; an empty or
            // unparsable status is not a server error.
            return Enum.TryParse(estado, out http) && ((int)http == 0 || (int)http >= 500);
        }

        internal static RespostaServico DaAgse(galnevex.Integrations.Models.ValidationResult<AGSE.Exportacao.AGSEExportApiResult> v)
        {
            if (v.IsValid)
            {
                return new RespostaServico { Aceite = true, Mensagem = "" };
            }

            var rawResponse = v.ResultObject != null ? v.ResultObject.RawResponse : null;

            // A completed reply below 500, such as a 400, is a rejection; no reply, an incomplete
            // reply or a 5xx is lost communication.
            return new RespostaServico
            {
                Mensagem = AGSE.AGSEExportacaoService.BuildErrorMessage(v),
                SemComunicacao = rawResponse == null
                    || rawResponse.ResponseStatus != RestSharp.ResponseStatus.Completed
                    || (int)rawResponse.StatusCode >= 500
            };
        }
    }
}
