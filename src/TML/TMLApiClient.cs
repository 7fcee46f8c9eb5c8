/*
 * Sends pupil requisitions to the PCGI API synchronously, blocking on each HTTP task. Requisitar
 * is the entry point: when no token is held, it calls PedirToken first, then POSTs the request as
 * JSON with that token and wraps the answer in an ApiResult. The token is kept in _token and
 * reused by every call on the same instance until a 401 clears it, so the next call fetches a new
 * one. LerErro turns a non-success body into an ApiError, and any exception, including one from
 * the token request, becomes a communication_error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using galnevex.Integrations.TML.ApiModels;
using galnevex.Integrations.TML.ApiModels.ApiResponses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace galnevex.Integrations.TML
{
    /// <summary>The TML PCGI API: a bearer token from the OpenID Connect server (password grant with the client and the
    /// service account of the config), then one POST {BaseUrl}requisitions per requisition.</summary>
    public class TMLApiClient : IDisposable
    {
        private readonly TMLApiConfig _config;
        /// <summary>
        /// The 60-second timeout covers both the token request and the requisition; when it runs
        /// out, the exception reaches the catch in Requisitar.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private string _token;

        public TMLApiClient(TMLApiConfig config)
        {
            _config = config;
        }

        public ApiResult<RequisitionResponseDTO> Requisitar(RequisitionRequestDTO request)
        {
            try
            {
                if (_token == null)
                {
                    var erroToken = PedirToken();
                    if (erroToken != null)
                    {
                        return new ApiResult<RequisitionResponseDTO> { Error = erroToken };
                    }
                }
                // Trimming the slash first means a BaseUrl of "x/api/" or "x/api" both give
                // "x/api/requisitions".
                using (var pedido = new HttpRequestMessage(HttpMethod.Post, _config.BaseUrl.TrimEnd('/') + "/requisitions"))
                {
                    pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                    pedido.Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                    using (var resposta = _http.SendAsync(pedido).GetAwaiter().GetResult())
                    {
                        var texto = resposta.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (resposta.IsSuccessStatusCode)
                        {
                            return new ApiResult<RequisitionResponseDTO> { Value = JsonConvert.DeserializeObject<RequisitionResponseDTO>(texto) };
                        }
                        // The failed requisition is not resent here: the caller gets the error,
                        // and only the next call asks for a new token.
                        if (resposta.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            _token = null; // expired or revoked: the next requisition asks for a new one
                        }
                        return new ApiResult<RequisitionResponseDTO> { Error = LerErro(resposta, texto) };
                    }
                }
            }
            catch (Exception ex)
            {
                return new ApiResult<RequisitionResponseDTO> { Error = new ApiError { Error = "communication_error", Cause = ex.Message } };
            }
        }

        /// <summary>Gets the token; the error when the server refuses it.</summary>
        private ApiError PedirToken()
        {
            // Config values that are missing are sent as empty fields rather than left out of the
            // form.
            var campos = new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "client_id", _config.ClientId ?? "" },
                { "client_secret", _config.ClientSecret ?? "" },
                { "username", _config.Username ?? "" },
                { "password", _config.UserPwd ?? "" }
            };
            using (var resposta = _http.PostAsync(_config.UrlToken.TrimEnd('/') + "/token", new FormUrlEncodedContent(campos)).GetAwaiter().GetResult())
            {
                var texto = resposta.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resposta.IsSuccessStatusCode)
                {
                    return LerErro(resposta, texto);
                }
                _token = (string)JObject.Parse(texto)["access_token"];
                return null;
            }
        }

        private static ApiError LerErro(HttpResponseMessage resposta, string texto)
        {
            try
            {
                var json = JObject.Parse(texto);
                // cause is read first, and error_description only when cause is absent, which is
                // the field OAuth token errors use; either way it ends up in Cause.
                return new ApiError { Error = (string)json["error"], Cause = (string)(json["cause"] ?? json["error_description"]) };
            }
            catch (JsonException)
            {
                // A body that is not a JSON object, including an empty one, gives the numeric
                // status as Error (502 gives "502") and the raw text as Cause.
                return new ApiError { Error = ((int)resposta.StatusCode).ToString(), Cause = texto };
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
