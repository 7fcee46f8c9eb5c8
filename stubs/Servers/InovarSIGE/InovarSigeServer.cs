// Stand-in for InovarSIGE's MyBrivoza API (header X-API-Key): POST brivoza/mybrivozaid and brivoza/mybrivozaid/emfalta keep
// the MyBrivoza ids of the users it knows and answer with the ExternalIDs it does not know; GET brivoza/mobibrivoza/{ano}
// gives the pupils' MyBrivoza ids and mobility services it holds for that year.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Servers.Http;

namespace Servers.InovarSIGE
{
    public sealed class InovarSigeServer : HttpStandIn
    {
        private readonly string _apiKey;

        /// <summary>The users InovarSIGE knows (ExternalID: a pupil's id or a staff member's NIF) and the MyBrivoza id it holds.</summary>
        public ConcurrentDictionary<string, string> Utilizadores { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>The mobility data of pupils, by school year.</summary>
        public ConcurrentBag<(int Ano, string ExternalID, string MyBrivozaID, bool Buscas, bool Bicas)> DadosMobi { get; } = new ConcurrentBag<(int, string, string, bool, bool)>();

        public InovarSigeServer(int port, string apiKey) : base(port)
        {
            _apiKey = apiKey;
        }

        protected override (int Status, string Body) Handle(string method, string path, Func<string, string> header, string body)
        {
            if (header("X-API-Key") != _apiKey)
                return (401, Resposta(false, "Chave inválida", null));
            if (method == "POST" && (path.EndsWith("/brivoza/mybrivozaid") || path.EndsWith("/brivoza/mybrivozaid/emfalta")))
            {
                var naoEncontrados = new JsonArray();
                foreach (JsonNode item in JsonNode.Parse(body).AsArray())
                {
                    string id = (string)item["ExternalID"];
                    if (id != null && Utilizadores.ContainsKey(id) && !string.IsNullOrWhiteSpace((string)item["MyBrivozaID"]))
                        Utilizadores[id] = (string)item["MyBrivozaID"];
                    else
                        naoEncontrados.Add(new JsonObject { ["ExternalID"] = id });
                }
                return (200, Resposta(true, "", naoEncontrados));
            }
            int i = path.IndexOf("/brivoza/mobibrivoza/", StringComparison.Ordinal);
            if (method == "GET" && i >= 0 && int.TryParse(path.Substring(i + 21), out int ano))
            {
                var dados = new JsonArray(DadosMobi.Where(x => x.Ano == ano).Select(x => (JsonNode)new JsonObject
                {
                    ["ExternalID"] = x.ExternalID, ["MyBrivozaID"] = x.MyBrivozaID, ["Buscas"] = x.Buscas, ["Bicas"] = x.Bicas
                }).ToArray());
                return (200, Resposta(true, "", dados));
            }
            return (404, Resposta(false, "Not found", null));
        }

        private static string Resposta(bool ok, string mensagem, JsonNode valor)
        {
            return new JsonObject { ["Ok"] = ok, ["Message"] = mensagem, ["Value"] = valor }.ToJsonString();
        }
    }
}
