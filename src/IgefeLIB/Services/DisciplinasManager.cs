using System;
using System.Collections.Generic;
using System.Linq;
using IgefeLIB.Models;
using Newtonsoft.Json;
using RestSharp;

namespace IgefeLIB.Services
{
    /// <summary>The IGEFE subject catalogue (subjects and UFCD), fetched from the IGEFE web services and kept in memory.</summary>
    public static partial class DisciplinasManager
    {
        private static List<Disciplina> _disciplinas = new List<Disciplina>();

        /// <summary>Loads the catalogue from the IGEFE web services (GET ords/igefe/rca/disciplinas); throws when it cannot.</summary>
        public static void LoadData()
        {
            var credenciais = CredentialManager.GetCredencialPrograma(Credenciais.Programa.InovarWS_IGEFE, false);
            var request = new RestRequest("ords/igefe/rca/disciplinas", Method.GET);
            request.AddHeader("username", credenciais.UserName);
            request.AddHeader("password", credenciais.Password);
            IRestResponse response = new RestClient(AlunosManager.BaseUrl(false)).Execute(request);
            if (response.ResponseStatus != ResponseStatus.Completed || (int)response.StatusCode != 200)
                throw new InvalidOperationException("Não foi possível obter as disciplinas do IGEFE (" + (int)response.StatusCode + ").");
            SetListaDisciplinas(JsonConvert.DeserializeObject<List<Disciplina>>(response.Content));
        }

        public static void SetListaDisciplinas(List<Disciplina> disciplinas)
        {
            _disciplinas = disciplinas ?? new List<Disciplina>();
        }

        /// <summary>The subjects of that UFCD / UC code (e.g. "UFCD0349", "UC0349").</summary>
        public static IEnumerable<Disciplina> SearchUFCD(string codigo)
        {
            return _disciplinas.Where(d => string.Equals(d.cod_disciplina, codigo, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
