// Stand-in for the TML PCGI API and its OpenID Connect server: POST .../token (password grant: client id/secret and the
// service account) issues a bearer token that lasts expires_in seconds; POST .../requisitions checks the token and the
// required fields of the requisition and answers with its id, or {error, cause}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Servers.Http;

namespace Servers.TML
{
    public sealed class TmlServer : HttpStandIn
    {
        private readonly (string ClientId, string ClientSecret, string Username, string Password) _credenciais;
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new ConcurrentDictionary<string, DateTime>();
        private int _ultima;

        /// <summary>The seconds a token lasts (expires_in).</summary>
        public int Validade { get; set; } = 300;

        /// <summary>The requisitions accepted, by id.</summary>
        public ConcurrentDictionary<string, JsonObject> Requisicoes { get; } = new ConcurrentDictionary<string, JsonObject>();

        public TmlServer(int port, string clientId, string clientSecret, string username, string password) : base(port)
        {
            _credenciais = (clientId, clientSecret, username, password);
        }

        protected override (int Status, string Body) Handle(string method, string path, Func<string, string> header, string body)
        {
            if (method == "POST" && path.EndsWith("/protocol/openid-connect/token"))
                return Token(body);
            if (method == "POST" && path.EndsWith("/requisitions"))
                return Requisitar(header("Authorization"), body);
            return (404, Erro("not_found", path));
        }

        private (int, string) Token(string body)
        {
            var campos = body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2))
                .ToDictionary(x => WebUtility.UrlDecode(x[0]), x => x.Length > 1 ? WebUtility.UrlDecode(x[1]) : "");
            string Campo(string nome) => campos.TryGetValue(nome, out string v) ? v : null;
            // Client credentials are read only from the form body; an OAuth 2.0 server also
            // accepts them in an HTTP Basic Authorization header, which this stub ignores.
            if (Campo("client_id") != _credenciais.ClientId || Campo("client_secret") != _credenciais.ClientSecret)
                return (401, new JsonObject { ["error"] = "invalid_client", ["error_description"] = "Invalid client credentials" }.ToJsonString());
            // A wrong grant_type gives invalid_grant with status 401 here, whereas OAuth 2.0
            // answers unsupported_grant_type, and gives invalid_grant with status 400.
            if (Campo("grant_type") != "password" || Campo("username") != _credenciais.Username || Campo("password") != _credenciais.Password)
                return (401, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid user credentials" }.ToJsonString());
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _tokens[token] = DateTime.UtcNow.AddSeconds(Validade);
            return (200, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = Validade }.ToJsonString());
        }

        private (int, string) Requisitar(string autorizacao, string body)
        {
            if (autorizacao == null || !autorizacao.StartsWith("Bearer ") || !_tokens.TryGetValue(autorizacao.Substring(7), out DateTime expira) || expira <= DateTime.UtcNow)
                return (401, Erro("unauthorized", "Invalid or missing bearer token"));
            JsonNode pedido;
            try
            {
                pedido = JsonNode.Parse(body);
            }
            catch (JsonException)
            {
                return (400, Erro("invalid_request", "Invalid JSON"));
            }
            var faltam = new List<string>();
            foreach (string caminho in new[] { "card.cardholderName", "card.type", "customer.name", "customer.birthDate", "customer.idDocument.number", "customer.photo.data", "delivery.type", "type", "state" })
            {
                JsonNode valor = caminho.Split('.').Aggregate(pedido, (n, p) => n?[p]);
                if (valor == null || string.IsNullOrWhiteSpace(valor.ToString()))
                    faltam.Add(caminho);
            }
            foreach (string caminho in new[] { "card.customerType", "entity", "delivery.entityStation" })
            {
                JsonNode valor = caminho.Split('.').Aggregate(pedido, (n, p) => n?[p]);
                if (valor == null || (int)valor <= 0)
                    faltam.Add(caminho);
            }
            if (faltam.Count > 0)
                return (400, Erro("VALIDATION_ERROR", "Missing required fields: " + string.Join(", ", faltam)));
            string id = "REQ-" + System.Threading.Interlocked.Increment(ref _ultima).ToString("D6");
            Requisicoes[id] = pedido.AsObject();
            return (201, new JsonObject { ["id"] = id, ["state"] = "ACCEPTED", ["customerId"] = "C" + id.Substring(4) }.ToJsonString());
        }

        private static string Erro(string erro, string causa)
        {
            return new JsonObject { ["error"] = erro, ["cause"] = causa }.ToJsonString();
        }
    }
}
