// Stand-in for the AGSE EduConnect API (api.edu.gov.pt/educonnect): POST <base>/rbd/service-distribution (schedules) and
// POST <base>/nasa/lesson-data (lessons), authenticated by headers; answers 201 or {status, errors:[{title, detail}]}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Servers.Http;

namespace Servers.AGSE
{
    public sealed class AgseEduConnectServer : HttpStandIn
    {
        /// <summary>The base path of the API under the server's address.</summary>
        public const string BasePath = "educonnect";

        private readonly string _username;
        private readonly string _password;

        /// <summary>What was accepted: the resource ("rbd/service-distribution" or "nasa/lesson-data"), the organic unit and the body.</summary>
        public ConcurrentQueue<(string Recurso, string UnidadeOrganica, JsonNode Corpo)> Recebidos { get; } = new ConcurrentQueue<(string, string, JsonNode)>();

        public AgseEduConnectServer(int port, string username, string password) : base(port)
        {
            _username = username;
            _password = password;
        }

        /// <summary>The API's base URL, for the site's AGSE:BaseUrl.</summary>
        public string ApiUrl => BaseUrl + BasePath;

        protected override (int Status, string Body) Handle(string method, string path, Func<string, string> header, string body)
        {
            string recurso = path.StartsWith("/" + BasePath + "/") ? path.Substring(BasePath.Length + 2) : null;
            bool aulas = recurso == "nasa/lesson-data";
            if (method != "POST" || (recurso != "rbd/service-distribution" && !aulas))
                return Erro(404, ("Not Found", path));
            if (string.IsNullOrEmpty(header("username")) || header("username") != _username || header("password") != _password)
                return Erro(401, ("Unauthorized", "username/password"));

            var erros = new List<(string, string)>();
            foreach (var h in new[] { "organizationalUnit", "swName", "swVersion" })
                if (string.IsNullOrWhiteSpace(header(h)))
                    erros.Add(("Missing header", h));
            if (!Regex.IsMatch(header("exportDate") ?? "", @"^\d{4}-\d{2}-\d{2}$"))
                erros.Add(("Invalid header", "exportDate"));
            if (aulas && !Regex.IsMatch(header("schoolYear") ?? "", @"^\d{2}-\d{2}$"))
                erros.Add(("Invalid header", "schoolYear"));
            if (aulas && (!int.TryParse(header("month"), out int mes) || mes < 1 || mes > 12))
                erros.Add(("Invalid header", "month"));

            JsonNode corpo;
            try
            {
                corpo = JsonNode.Parse(body);
            }
            catch (JsonException)
            {
                corpo = null;
            }
            if (corpo == null)
                erros.Add(("Invalid JSON", "body"));
            else if (aulas)
                ValidarAulas(corpo, erros);
            else
                ValidarHorarios(corpo, erros);
            if (erros.Any())
                return Erro(400, erros.ToArray());

            Recebidos.Enqueue((recurso, header("organizationalUnit"), corpo));
            return (201, new JsonObject { ["status"] = 201 }.ToJsonString());
        }

        private static void ValidarHorarios(JsonNode corpo, List<(string, string)> erros)
        {
            var escolas = corpo["schoolSchedules"] as JsonArray;
            if (escolas == null || escolas.Count == 0)
            {
                erros.Add(("Required field", "schoolSchedules"));
                return;
            }
            foreach (var escola in escolas)
            {
                Obrigatorios(escola, "schoolSchedules", erros, "schoolYear", "schoolId");
                foreach (var horario in Lista(escola, "schedules", "schoolSchedules", erros))
                {
                    string onde = "schedules[" + Texto(horario, "scheduleId") + "]";
                    Obrigatorios(horario, onde, erros, "scheduleId", "recruitmentGroup", "state");
                    var docente = horario["facultyMember"];
                    if (docente != null)
                        Obrigatorios(docente, onde + ".facultyMember", erros, "facultyMemberId", "facultyMemberName", "startDate", "endDate", "facultyMemberType");
                    foreach (var dia in Lista(horario, "week", onde, erros))
                    {
                        if (!Regex.IsMatch(Texto(dia, "dayId") ?? "", "^[1-7]$"))
                            erros.Add(("Invalid field", onde + ".week.dayId"));
                        foreach (var evento in Lista(dia, "events", onde + ".week", erros))
                        {
                            Obrigatorios(evento, onde + ".events", erros, "eventType", "eventRegimen", "startTime", "endTime", "startDate", "endDate");
                            if (Texto(evento, "eventType") == "1" && (string.IsNullOrEmpty(Texto(evento, "subjectId")) || !((evento["classId"] as JsonArray)?.Count > 0)))
                                erros.Add(("Required field", onde + ".events: classId and subjectId of a lesson"));
                        }
                    }
                }
            }
        }

        private static void ValidarAulas(JsonNode corpo, List<(string, string)> erros)
        {
            var aulas = corpo["lessons"] as JsonArray;
            if (aulas == null)
            {
                erros.Add(("Required field", "lessons"));
                return;
            }
            foreach (var aula in aulas)
            {
                string onde = "lessons[" + Texto(aula, "lessonId") + "]";
                Obrigatorios(aula, onde, erros, "lessonId", "schoolId", "classId", "subjectId", "startDateTime", "scheduleId", "remunerationRegimen");
                if (!(aula?["lessonDuration"] is JsonValue duracao) || !duracao.TryGetValue(out int minutos) || minutos <= 0)
                    erros.Add(("Invalid field", onde + ".lessonDuration"));
                foreach (var registo in (aula?["lessonRecord"] as JsonArray) ?? new JsonArray())
                {
                    Obrigatorios(registo, onde + ".lessonRecord", erros, "nationalLessonState");
                    foreach (var presenca in (registo?["lessonAttendance"] as JsonArray) ?? new JsonArray())
                        Obrigatorios(presenca, onde + ".lessonAttendance", erros, "studentId", "present");
                }
            }
        }

        private static IEnumerable<JsonNode> Lista(JsonNode no, string nome, string onde, List<(string, string)> erros)
        {
            var lista = no?[nome] as JsonArray;
            if (lista == null || lista.Count == 0)
            {
                erros.Add(("Required field", onde + "." + nome));
                return Enumerable.Empty<JsonNode>();
            }
            return lista;
        }

        private static void Obrigatorios(JsonNode no, string onde, List<(string, string)> erros, params string[] campos)
        {
            foreach (var campo in campos)
                if (no?[campo] == null || (no[campo] is JsonValue v && v.TryGetValue(out string s) && string.IsNullOrWhiteSpace(s)))
                    erros.Add(("Required field", onde + "." + campo));
        }

        private static string Texto(JsonNode no, string campo)
        {
            return no?[campo] is JsonValue v && v.TryGetValue(out string s) ? s : null;
        }

        private static (int, string) Erro(int status, params (string Title, string Detail)[] erros)
        {
            var lista = new JsonArray(erros.Select(e => (JsonNode)new JsonObject { ["title"] = e.Title, ["detail"] = e.Detail }).ToArray());
            return (status, new JsonObject { ["status"] = status, ["errors"] = lista }.ToJsonString());
        }
    }
}
