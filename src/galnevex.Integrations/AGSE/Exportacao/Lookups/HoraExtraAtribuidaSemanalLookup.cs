using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Common;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class HoraExtraAtribuidaSemanalLookup
    {
        private const string FormatoData = "yyyy-MM-dd";

        private readonly Dictionary<string, HoraExtraAtribuidaInfo> _hash;

        public class HoraExtraAtribuidaInfo
        {
            public string DataAprovacao { get; set; }
            public string IdAprovador { get; set; }
            public string NomeAprovador { get; set; }
            public bool PrimeiraHora { get; set; }
        }

        private static string GetKey(
            int idProfessor,
            AppItem app,
            int idTurma,
            int idDisciplina,
            int numeroTurno,
            string idDia,
            string horaInicio)
        {
            return string.Join("#", new object[]
            {
                idProfessor,
                (int)app,
                idTurma,
                idDisciplina,
                numeroTurno,
                idDia,
                horaInicio
            });
        }

        public HoraExtraAtribuidaInfo GetHoraExtra(
            int idProfessor,
            AppItem app,
            int idTurma,
            int idDisciplina,
            int numeroTurno,
            string idDia,
            string horaInicio)
        {
            var key = GetKey(idProfessor, app, idTurma, idDisciplina, numeroTurno, idDia, horaInicio);

            return _hash.TryGetValue(key, out var record)
                ? record
                : null;
        }
    }
}
