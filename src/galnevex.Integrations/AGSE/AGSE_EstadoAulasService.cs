using InovarMais.Core.Shared;
using System.Collections.Generic;
using System.Data.Common;
using System;
using InovarServices;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using System.Data.SqlClient;

namespace galnevex.Integrations.AGSE
{
    public class AGSE_EstadoAulasService
    {
        public List<EstadoAulas> GetByTurma(DateTime inicio, DateTime fim, AppItem app, int idTurma, int? idDisciplina)
        {
            return new List<EstadoAulas>();
        }
    }


    public class EstadoAulas {
        public int IdTurma { get; set; }
        public int IdDisciplina { get; set; }
        public int Previstas { get; set; }
        public int SemEstadoNacional { get; set; }
    }
}
