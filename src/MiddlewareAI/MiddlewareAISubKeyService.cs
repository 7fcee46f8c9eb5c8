using InovarDal.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace galnevex.Integrations.MiddlewareAI
{
    /// <summary>
    /// Garante que existe uma sub-key válida no middleware AI associada a um determinado
    /// identificador. A sub-key é criada via POST /api/v1/keys/sub
    /// autenticada com a access key configurada via MiddlewareAIAccessKeyService, e fica
    /// cacheada localmente (até dentro de 1 dia da expiração) para evitar chamadas
    /// repetidas ao endpoint.
    /// </summary>
    public class MiddlewareAISubKeyService
    {
        private const string ModelPersistenceKeyPrefix = "MiddlewareAI_SubKey_";

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        internal class MiddlewareAISubKey
        {
            public string Key { get; set; }
            /// <summary>
            /// Set in UTC from DateTime.UtcNow at request time, and compared with DateTime.UtcNow
            /// when deciding whether to reuse the key.
            /// </summary>
            public DateTime ExpiresAt { get; set; }
        }

        /// <summary>
        /// Devolve uma sub-key válida para o identificador informado, criando uma nova se
        /// ainda não existir nenhuma (ou se a existente estiver expirada). Devolve null se
        /// a access key ainda não estiver configurada ou se a criação não devolver chave.
        /// </summary>
        public static string GetOrCreateSubKey(string identifier, TimeSpan validity)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return null;

            // One cache entry per identifier, so callers passing the same identifier share one
            // sub-key.
            string persistenceKey = ModelPersistenceKeyPrefix + identifier;

            var existing = NewModelPersistence.DeSerializeModel<MiddlewareAISubKey>(persistenceKey);
            if (existing != null && !string.IsNullOrWhiteSpace(existing.Key))
            {
                // renova se faltar menos de 1 dia para expirar
                if (existing.ExpiresAt > DateTime.UtcNow.AddDays(1))
                    return existing.Key;
            }

            string accessKey = MiddlewareAIAccessKeyService.GetAccessKey()?.Key;
            // Without an access key no request is made, and a stale cached entry is left as is.
            if (string.IsNullOrWhiteSpace(accessKey)) return null;

            DateTime expiresAt;
            string newKey = RequestSubKey(identifier, accessKey, validity, out expiresAt);
            // Nothing is persisted here, so the next call tries again.
            if (string.IsNullOrWhiteSpace(newKey)) return null;

            NewModelPersistence.SerializeModel(new MiddlewareAISubKey
            {
                Key = newKey,
                ExpiresAt = expiresAt
            }, persistenceKey);

            return newKey;
        }

        private static string RequestSubKey(string identifier, string tenantKey, TimeSpan validity, out DateTime expiresAt)
        {
            string baseUrl = ConfigurationManager.AppSettings["AIMiddleware:BaseUrl"] ?? "https://ai-middleware.example";
            // The expiry is computed locally and cached as sent, not read back from the response.
            // With a validity of 30 days the key is reused for about 29 days. With one day or less
            // it is never reused, and each call requests a new one.
            expiresAt = DateTime.UtcNow.Add(validity);

            JObject body = new JObject
            {
                ["name"] = identifier,
                ["expiresAt"] = expiresAt.ToString("o"),
                ["requestsPerMinuteOverride"] = JValue.CreateNull(),
                ["maxConcurrentRequestsOverride"] = JValue.CreateNull()
            };

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl.TrimEnd('/')}/api/v1/keys/sub"))
            {
                request.Headers.Add("X-API-Key", tenantKey);
                request.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

                // Blocks on the async call. Timeouts, HTTP failures and the exception below reach
                // the caller of GetOrCreateSubKey.
                HttpResponseMessage response = _http.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();
                string content = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        $"Erro ao gerar sub-key do AI Middleware ({(int)response.StatusCode}): {content}");
                }

                JObject json = JObject.Parse(content);
                return json["rawKey"]?.ToString();
            }
        }
    }
}
