// Stand-in for the Inovar licence server: POST /api/licencas/estado always refuses (no licence is valid here).
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Servers.Http;

namespace Servers.Licencas
{
    public sealed class LicencasServer : HttpStandIn
    {
        /// <summary>The requests received (their JSON bodies).</summary>
        public ConcurrentQueue<string> Pedidos { get; } = new ConcurrentQueue<string>();

        public LicencasServer(int port) : base(port)
        {
        }

        protected override (int Status, string Body) Handle(string method, string path, Func<string, string> header, string body)
        {
            if (method != "POST" || path != "/api/licencas/estado")
                return (404, new JsonObject { ["error"] = "Not found" }.ToJsonString());
            Pedidos.Enqueue(body);
            return (200, new JsonObject { ["estado"] = "invalid", ["valida"] = false, ["mensagem"] = "Licença não encontrada." }.ToJsonString());
        }
    }
}
