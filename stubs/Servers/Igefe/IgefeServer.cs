// Stand-in for the IGEFE web services (ws.igefe.mec.pt, ords/igefe): the pupil registry (alunos/registo_aluno) and the
// RCA services (rca/calendario, matriculas, instrumentos, horarios, aulas: each record checked; rca/disciplinas, the subject catalogue).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Servers.Http;

namespace Servers.Igefe
{
    public sealed class IgefeServer : HttpStandIn
    {
        private const string Alunos = "/ords/igefe/alunos/registo_aluno";
        private const string Rca = "/ords/igefe/rca/";

        private readonly string _username;
        private readonly string _password;
        private readonly JsonArray _disciplinas;
        private int _ultimoCodigo = 1000;

        /// <summary>The pupils registered: the code (cod_al_me) given to each external number (num_al_ext).</summary>
        public ConcurrentDictionary<string, string> CodigosAlunos { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>The bodies received, by service ("registo_aluno", "calendario", "matriculas", ...), in order.</summary>
        public ConcurrentDictionary<string, List<string>> Recebidos { get; } = new ConcurrentDictionary<string, List<string>>();

        /// <summary>Services that answer 503, as a server that is down.</summary>
        public HashSet<string> Indisponiveis { get; } = new HashSet<string>();

        /// <param name="disciplinas">The subject catalogue ([{cod_disciplina, des_disciplina}]) served by rca/disciplinas.</param>
        public IgefeServer(int port, string username, string password, string disciplinas = "[]") : base(port)
        {
            _username = username;
            _password = password;
            _disciplinas = JsonNode.Parse(disciplinas).AsArray();
        }

        protected override (int Status, string Body) Handle(string method, string path, Func<string, string> header, string body)
        {
            string servico = path == Alunos ? "registo_aluno" : path.StartsWith(Rca, StringComparison.Ordinal) ? path.Substring(Rca.Length) : null;
            if (servico == null)
                return (404, Erro("404", "Serviço inexistente"));
            if (header("username") != _username || header("password") != _password)
                return (401, Erro("401", "Credenciais inválidas"));
            lock (Indisponiveis)
            {
                if (Indisponiveis.Contains(servico))
                    return (503, "Service Unavailable");
            }
            if (method == "GET" && servico == "disciplinas")
                return (200, _disciplinas.ToJsonString());
            if (method != "POST")
                return (405, Erro("405", "Método não suportado"));

            JsonObject pedido;
            try
            {
                pedido = JsonNode.Parse(body)?.AsObject();
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException)
            {
                pedido = null;
            }
            if (pedido == null)
                return (400, Erro("400", "JSON inválido"));
            Recebidos.GetOrAdd(servico, s => new List<string>()).Add(body);

            List<string> cabecalho = Faltam(pedido, "uo", "ano_let");
            if (cabecalho.Any())
                return (400, Erro("400", "Campos obrigatórios em falta: " + string.Join(", ", cabecalho)));

            switch (servico)
            {
                case "registo_aluno":
                    return (200, RegistarAlunos(pedido));
                case "matriculas":
                    return (200, Resposta(servico, Registos(pedido, "p_alns", a => "cod_al_me " + Texto(a, "cod_al_me"),
                        a => Faltam(a, "cod_al_me", "sit_esc", "dt_ini_al_esc").Concat(CodigoDesconhecido(a)).ToList())));
                case "calendario":
                    return (200, Resposta(servico, Registos(pedido, "p_cal", c => Texto(c, "tp_cal") + " " + Texto(c, "ae"),
                        c => Faltam(c, "tp_cal", "dt_ini_cal", "dt_fim_cal"))));
                case "instrumentos":
                    return (200, Resposta(servico, Registos(pedido, "p_dscpl", d => Texto(d, "cod_dscpl") + " " + Texto(d, "nif_doc"),
                        d => Faltam(d, "cod_dscpl", "nif_doc"))));
                case "horarios":
                    return (200, Resposta(servico, Registos(pedido, "p_hor", h => Texto(h, "id_horario"),
                        h => Faltam(h, "id_horario", "est_hor", "dt_ini_hor"))));
                case "aulas":
                    return (200, Resposta(servico, Registos(pedido, "p_aula", a => Texto(a, "id_aula"),
                        a => Faltam(a, "id_aula", "est_aula", "dt_aula"))));
                default:
                    return (404, Erro("404", "Serviço inexistente"));
            }
        }

        private string RegistarAlunos(JsonObject pedido)
        {
            var alunos = new JsonArray();
            int seq = 0;
            foreach (JsonObject aluno in (pedido["p_alns"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                string numero = Texto(aluno, "num_al_ext");
                List<string> faltam = Faltam(aluno, "num_al_ext", "nome", "dt_nasc", "sexo", "nac");
                var documentos = (aluno["p_dis"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                if (!documentos.Any(d => Texto(d, "tp_di") != "" && Texto(d, "n_di") != ""))
                    faltam.Add("p_dis");
                var resposta = new JsonObject { ["seq"] = ++seq, ["num_al_ext"] = numero, ["nome"] = Texto(aluno, "nome") };
                if (faltam.Any())
                {
                    resposta["res"] = 400;
                    resposta["cod_al_me"] = null;
                    for (int i = 0; i < faltam.Count && i < 15; i++)
                        resposta["msg" + (i + 1)] = "Campo obrigatório em falta: " + faltam[i];
                }
                else
                {
                    bool existia = CodigosAlunos.ContainsKey(numero);
                    string codigo = CodigosAlunos.GetOrAdd(numero, n => "ME" + Interlocked.Increment(ref _ultimoCodigo));
                    resposta["res"] = 200;
                    resposta["cod_al_me"] = codigo;
                    resposta["msg1"] = existia ? "Registo atualizado" : "Registo inserido";
                }
                alunos.Add(resposta);
            }
            return new JsonObject
            {
                ["ws_id"] = "1", ["ws_name"] = "registo_aluno", ["ws_version"] = "1.0", ["ws_date_stamp"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                ["alunos"] = alunos
            }.ToJsonString();
        }

        // Every record of that list name inside the schools (p_esc[].…), checked: accepted (res 200) or rejected with the fields missing.
        private static List<JsonObject> Registos(JsonObject pedido, string lista, Func<JsonObject, string> chave, Func<JsonObject, List<string>> verificar)
        {
            var registos = new List<JsonObject>();
            foreach (JsonObject item in Todos(pedido, lista))
            {
                List<string> erros = verificar(item);
                registos.Add(new JsonObject
                {
                    ["seq"] = registos.Count + 1, ["chave"] = chave(item), ["res"] = erros.Any() ? 400 : 200,
                    ["msg"] = erros.Any() ? string.Join("; ", erros.Select(e => e.StartsWith("cod_al_me ", StringComparison.Ordinal) ? e : "Campo obrigatório em falta: " + e)) : ""
                });
            }
            return registos;
        }

        private IEnumerable<string> CodigoDesconhecido(JsonObject aluno)
        {
            string codigo = Texto(aluno, "cod_al_me");
            if (codigo != "" && !CodigosAlunos.Values.Contains(codigo))
                yield return "cod_al_me " + codigo + " desconhecido";
        }

        private static IEnumerable<JsonObject> Todos(JsonNode no, string lista)
        {
            if (no is JsonObject objeto)
            {
                foreach (var campo in objeto)
                {
                    if (campo.Key == lista && campo.Value is JsonArray itens)
                    {
                        foreach (JsonObject item in itens.OfType<JsonObject>())
                            yield return item;
                    }
                    else
                    {
                        foreach (JsonObject item in Todos(campo.Value, lista))
                            yield return item;
                    }
                }
            }
            else if (no is JsonArray array)
            {
                foreach (JsonNode item in array)
                    foreach (JsonObject dentro in Todos(item, lista))
                        yield return dentro;
            }
        }

        private static string Resposta(string servico, List<JsonObject> registos)
        {
            var array = new JsonArray();
            foreach (JsonObject registo in registos)
                array.Add(registo);
            return new JsonObject
            {
                ["ws_id"] = "1", ["ws_name"] = servico, ["ws_version"] = "1.0", ["ws_date_stamp"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                ["registos"] = array
            }.ToJsonString();
        }

        private static List<string> Faltam(JsonObject objeto, params string[] campos)
        {
            return campos.Where(c => Texto(objeto, c) == "").ToList();
        }

        private static string Texto(JsonObject objeto, string campo)
        {
            JsonNode valor;
            if (!objeto.TryGetPropertyValue(campo, out valor) || valor == null)
                return "";
            return valor is JsonValue v && v.TryGetValue(out string s) ? s.Trim() : valor.ToJsonString();
        }

        private static string Erro(string codigo, string mensagem)
        {
            return new JsonObject { ["messages"] = new JsonArray(new JsonObject { ["cod_msg"] = codigo, ["msg"] = mensagem }) }.ToJsonString();
        }
    }
}
