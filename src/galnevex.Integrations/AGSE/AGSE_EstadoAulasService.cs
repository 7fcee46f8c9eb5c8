using InovarMais.Core.MenuAcesso;
using InovarMais.Core.Shared;
using InovarMais.Core.Shared.Security;
using System.Collections.Generic;
using System.Data.Common;
using System;
using InovarServices;
using IgefeLIB;
using System.Net.Http.Headers;
using galnevex.Integrations.Data;
using System.Xml.Serialization;
using galnevex.Services.Data;
using System.Data.SqlClient;
using SubSonic;
using Exceptionless.Dependency;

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
