// Stand-in for the MiddlewareAI server: POST /api/v1/keys/sub creates a sub-key for the holder of the access key.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Servers.Http;

namespace Servers.MiddlewareAI
{
    public sealed class MiddlewareAIServer : HttpStandIn
    {
        private readonly string _accessKey;

        /// <summary>The sub-keys created, by key: their name and expiry.</summary>
        public ConcurrentDictionary<string, (string Name, DateTime ExpiresAt)> SubKeys { get; } = new ConcurrentDictionary<string, (string, DateTime)>();

        public MiddlewareAIServer(int port, string accessKey) : base(port)
        {
            _accessKey = accessKey;
        }

        protected override (int Status, string Body) Handle(string method, string path, Func<string, string> header, string body)
        {
            if (method != "POST" || path != "/api/v1/keys/sub")
                return (404, Erro("Not found"));
            if (string.IsNullOrEmpty(header("X-API-Key")) || header("X-API-Key") != _accessKey)
                return (401, Erro("Invalid API key"));

            JsonNode pedido;
            try
            {
                pedido = JsonNode.Parse(body);
            }
            catch (JsonException)
            {
                return (400, Erro("Invalid JSON"));
            }
            string name = (string)pedido?["name"];
            DateTime expiresAt;
            if (string.IsNullOrWhiteSpace(name) || !DateTime.TryParse((string)pedido["expiresAt"], null, System.Globalization.DateTimeStyles.RoundtripKind, out expiresAt))
                return (400, Erro("name and expiresAt are required"));
            if (expiresAt.ToUniversalTime() <= DateTime.UtcNow)
                return (400, Erro("expiresAt must be in the future"));

            string rawKey = "sk-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            SubKeys[rawKey] = (name, expiresAt.ToUniversalTime());
            return (201, new JsonObject { ["rawKey"] = rawKey, ["name"] = name, ["expiresAt"] = expiresAt.ToUniversalTime().ToString("o") }.ToJsonString());
        }

        private static string Erro(string mensagem)
        {
            return new JsonObject { ["error"] = mensagem }.ToJsonString();
        }
    }
}
