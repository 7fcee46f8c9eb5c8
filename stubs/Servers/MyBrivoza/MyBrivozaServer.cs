// Stand-in for the MyBrivoza Education API: POST {Url}CreateSchoolCard/32 with the multipart field "rt" holding the
// AES-encrypted list of card requests (the school's key); answers, encrypted back as a JSON string, one ResponseData per
// request: a customer and a request id for each accepted NIF, or the message of what is missing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Servers.Http;

namespace Servers.MyBrivoza
{
    public sealed class MyBrivozaServer : HttpStandIn
    {
        private readonly byte[] _key;
        private int _ultimoPedido;
        private int _ultimoCliente;

        /// <summary>The MyBrivoza customer id of each NIF that has a card.</summary>
        public ConcurrentDictionary<string, string> Clientes { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>Every request item received, decrypted, with how many were in its batch.</summary>
        public ConcurrentQueue<(JsonObject Item, int Lote)> Pedidos { get; } = new ConcurrentQueue<(JsonObject, int)>();

        /// <param name="appKey">The school's AES key (MyBrivozaConfig.AppKey).</param>
        public MyBrivozaServer(int port, string appKey) : base(port)
        {
            _key = SHA256.HashData(Encoding.UTF8.GetBytes(appKey ?? ""));
        }

        protected override (int Status, string Body) Handle(string method, string path, Func<string, string> header, string body)
        {
            if (method != "POST" || !path.EndsWith("/CreateSchoolCard/32"))
                return (404, "\"Not found\"");
            JsonArray itens;
            try
            {
                itens = JsonNode.Parse(Decifrar(CampoMultipart(header("Content-Type"), body, "rt"))).AsArray();
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is JsonException || ex is InvalidOperationException || ex is ArgumentException)
            {
                return (400, JsonSerializer.Serialize("Pedido inválido: " + ex.Message));
            }
            var respostas = new JsonArray();
            var relatorio = new JsonArray();
            foreach (JsonObject item in itens.OfType<JsonObject>())
            {
                Pedidos.Enqueue(((JsonObject)item.DeepClone(), itens.Count));
                respostas.Add(Responder(item, relatorio));
            }
            var resposta = new JsonObject
            {
                ["ReportList"] = relatorio,
                ["ReportSettings"] = new JsonObject { ["ShowReport"] = relatorio.Count > 0, ["ShowReportIfHigherSeverity"] = 0, ["ShowItemsHigherSeverity"] = 0, ["EmitKeysOnCloseReport"] = new JsonArray() },
                ["ResponseData"] = respostas
            };
            return (200, JsonSerializer.Serialize(Cifrar(resposta.ToJsonString())));
        }

        private JsonObject Responder(JsonObject item, JsonArray relatorio)
        {
            string nif = Texto(item, "NIF");
            int tipo = (int?)item["RequestTypeID"] ?? 0;
            var faltam = new List<string>();
            Exigir(faltam, nif, "NIF");
            Exigir(faltam, Texto(item["Name"], "FirstName"), "Name.FirstName");
            if (((int?)item["DeliveryLocalTypeID"] ?? 0) <= 0) faltam.Add("DeliveryLocalTypeID");
            if (tipo == 1)
            {
                Exigir(faltam, Texto(item["IdentificationDocument"], "Number"), "IdentificationDocument.Number");
                if (((int?)item["IdentificationDocument"]?["TypeID"] ?? 0) <= 0) faltam.Add("IdentificationDocument.TypeID");
                if (!DateTime.TryParse(Texto(item, "BirthDate"), out DateTime nascimento) || nascimento.Year <= 1900) faltam.Add("BirthDate");
                Exigir(faltam, Texto(item, "CardPhoto"), "CardPhoto");
                Exigir(faltam, Texto(item, "EmailAddress"), "EmailAddress");
                if (((int?)item["CardEntityTypeID"] ?? 0) == 1)
                {
                    Exigir(faltam, Texto(item, "ParentEmailAddress"), "ParentEmailAddress");
                    Exigir(faltam, Texto(item, "ParentPhoneNumber"), "ParentPhoneNumber");
                }
            }
            else if (tipo == 2 || tipo == 3)
            {
                string brivozaId = Texto(item, "BrivozaID");
                if (string.IsNullOrWhiteSpace(brivozaId) || nif == null || !Clientes.TryGetValue(nif, out string cliente) || cliente != brivozaId)
                    faltam.Add("BrivozaID");
                if (tipo == 3) Exigir(faltam, Texto(item, "CardPhoto"), "CardPhoto");
            }
            else
            {
                faltam.Add("RequestTypeID");
            }

            var resposta = new JsonObject { ["FiscalNumber"] = nif, ["RequestTypeID"] = tipo };
            if (faltam.Count > 0)
            {
                string mensagem = "Pedido recusado. Campos em falta ou inválidos: " + string.Join(", ", faltam);
                resposta["Message"] = mensagem;
                relatorio.Add(new JsonObject { ["AdditionalDescription"] = nif, ["Type"] = 1, ["Code"] = "INVALID_DATA", ["Description"] = mensagem, ["Severity"] = 3 });
                return resposta;
            }
            if (tipo == 1 && Clientes.TryGetValue(nif, out string existente))
            {
                resposta["CustomerID"] = existente;
                resposta["Message"] = "Entidade já tem um cartão escolar activo associado.";
                return resposta;
            }
            resposta["CustomerID"] = Clientes.GetOrAdd(nif, _ => "MB" + System.Threading.Interlocked.Increment(ref _ultimoCliente).ToString("D6"));
            resposta["RequestID"] = System.Threading.Interlocked.Increment(ref _ultimoPedido);
            resposta["Message"] = "Pedido registado com sucesso";
            return resposta;
        }

        private static void Exigir(List<string> faltam, string valor, string campo)
        {
            if (string.IsNullOrWhiteSpace(valor)) faltam.Add(campo);
        }

        private static string Texto(JsonNode node, string nome)
        {
            return node is JsonObject o && o[nome] is JsonValue v ? v.ToString() : null;
        }

        /// <summary>The value of a multipart/form-data field.</summary>
        private static string CampoMultipart(string contentType, string body, string nome)
        {
            string boundary = contentType?.Split(';').Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith("boundary="))?.Substring(9).Trim('"');
            if (string.IsNullOrEmpty(boundary))
                throw new FormatException("multipart/form-data sem boundary");
            foreach (string parte in body.Split("--" + boundary))
            {
                int fim = parte.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (fim > 0 && parte.Substring(0, fim).Contains("name=\"" + nome + "\"") || fim > 0 && parte.Substring(0, fim).Contains("name=" + nome + "\r"))
                    return parte.Substring(fim + 4).TrimEnd('\r', '\n');
            }
            throw new FormatException("Campo '" + nome + "' em falta");
        }

        // The message encryption of the client (galnevex.Services.Encryption.AESEncryption, CBC/PKCS7): key = SHA-256 of the
        // key text; base64 of the IV followed by the ciphertext.
        private string Decifrar(string mensagem)
        {
            byte[] dados = Convert.FromBase64String(mensagem);
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(dados.AsSpan(16).ToArray(), dados.AsSpan(0, 16).ToArray(), PaddingMode.PKCS7));
            }
        }

        private string Cifrar(string texto)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                return Convert.ToBase64String(iv.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(texto), iv, PaddingMode.PKCS7)).ToArray());
            }
        }
    }
}
