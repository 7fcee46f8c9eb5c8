/*
 * Client for a remote JSON API that exchanges users' external ids and pupils' mobility-service
 * data. Every public call goes through Pedir, which sends nothing and returns a failed result when
 * the link setting is off. Otherwise it joins the configured base address and the path, adds the
 * API key header, serializes any body as JSON and sends the request synchronously. Every failure
 * comes back as a result with Ok false and a message rather than an exception: a disabled link, an
 * error status, an empty or unreadable reply, or a thrown error.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text;
using InovarServices.API.SIGEWeb.Models;
using Newtonsoft.Json;

namespace InovarServices.API.SIGEWeb.Client
{
    /// <summary>InovarSIGE's MyBrivoza API: the MyBrivoza ids of users and the pupils' mobility services.
    /// Address: appSetting InovarSIGE:BaseUrl; the link is on when InovarSIGE:LigacaoAtivada is "true"; key: credential INOVARSIGE.</summary>
    public partial class Brivoza
    {
        public const string CredencialId = "INOVARSIGE";

        public string BaseUrl
        {
            // Falls back to a built-in address when the appSetting is missing; a trailing slash
            // does not matter, because Pedir trims it before adding the path.
            get { return ConfigurationManager.AppSettings["InovarSIGE:BaseUrl"] ?? "https://sige.inovar.example/api/"; }
        }

        public bool LigacaoAtivada
        {
            // The comparison ignores case, so "True" also turns the link on, while a missing or
            // other value leaves it off.
            get { return string.Equals(ConfigurationManager.AppSettings["InovarSIGE:LigacaoAtivada"], "true", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Sends the users' MyBrivoza ids; Value: the ExternalIDs that InovarSIGE did not find.</summary>
        public ApiSigeResultado<List<ApiSigeBrivozaMyBrivozaID>> TryUpdateMyBrivozaID(List<ApiSigeBrivozaMyBrivozaID> ids)
        {
            return Pedir<List<ApiSigeBrivozaMyBrivozaID>>(HttpMethod.Post, "brivoza/mybrivozaid", ids);
        }

        /// <summary>Sends the MyBrivoza ids that InovarSIGE has not received yet.</summary>
        public ApiSigeResultado<List<ApiSigeBrivozaMyBrivozaID>> TryUpdateMyBrivozaIDEmFalta(List<ApiSigeBrivozaMyBrivozaID> ids)
        {
            return Pedir<List<ApiSigeBrivozaMyBrivozaID>>(HttpMethod.Post, "brivoza/mybrivozaid/emfalta", ids);
        }

        /// <summary>The pupils' MyBrivoza ids and services that InovarSIGE holds for the school year.</summary>
        public ApiSigeValidationResult<List<ApiSigeBrivozaMobiBrivoza>> TryGetDadosMobiBrivoza(int anoLetivo, string user)
        {
            // The user name is URL-escaped, with null sent as empty, so spaces or an ampersand
            // cannot break the query string; Ok is then copied into IsValid.
            var resultado = Pedir<List<ApiSigeBrivozaMobiBrivoza>>(HttpMethod.Get, "brivoza/mobibrivoza/" + anoLetivo + "?user=" + Uri.EscapeDataString(user ?? ""), null);
            return new ApiSigeValidationResult<List<ApiSigeBrivozaMobiBrivoza>> { IsValid = resultado.Ok, Message = resultado.Message, ResultObject = resultado.Value };
        }

        private ApiSigeResultado<T> Pedir<T>(HttpMethod metodo, string caminho, object corpo)
        {
            if (!LigacaoAtivada)
            {
                return new ApiSigeResultado<T> { Ok = false, Message = "A interligação com o InovarSige não está ativa" };
            }
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                using (var pedido = new HttpRequestMessage(metodo, BaseUrl.TrimEnd('/') + "/" + caminho))
                {
                    // The key is looked up on every request; when the credential lookup gives
                    // nothing, the header is still added, with an empty value.
                    pedido.Headers.Add("X-API-Key", galnevex.Services.CredentialManager.Service.GetApiKey(CredencialId)?.Key ?? "");
                    if (corpo != null)
                    {
                        pedido.Content = new StringContent(JsonConvert.SerializeObject(corpo), Encoding.UTF8, "application/json");
                    }
                    // The async send is blocked on; the 30-second timeout turns a hung call into
                    // an exception that the catch below turns into a message.
                    using (var resposta = http.SendAsync(pedido).GetAwaiter().GetResult())
                    {
                        var texto = resposta.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // An empty body gives null here, and the next test treats that as a
                        // failure even on a 2xx status.
                        var resultado = string.IsNullOrWhiteSpace(texto) ? null : JsonConvert.DeserializeObject<ApiSigeResultado<T>>(texto);
                        if (resultado == null || !resposta.IsSuccessStatusCode)
                        {
                            // The server's own message wins when the reply parses; otherwise the
                            // status is used, e.g. a 404 with an empty body gives "404 Not Found".
                            return new ApiSigeResultado<T> { Ok = false, Message = resultado?.Message ?? ((int)resposta.StatusCode + " " + resposta.ReasonPhrase) };
                        }
                        return resultado;
                    }
                }
            }
            catch (Exception ex)
            {
                return new ApiSigeResultado<T> { Ok = false, Message = ex.Message };
            }
        }
    }
}
