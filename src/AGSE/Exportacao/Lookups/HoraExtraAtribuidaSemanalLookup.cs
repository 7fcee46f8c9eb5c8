/*
 * Preloads the approved weekly overtime hours of a set of teachers in one query and serves them by
 * time slot. Rows from P_HoraExtraSemanal with a non-null approval date are joined to their
 * approver in the Ident database's D_Professor. Each row is stored under a string key built from
 * teacher, app, class, subject, shift, day and start hour. GetHoraExtra rebuilds the same key to
 * find it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class HoraExtraAtribuidaSemanalLookup
    {
        /// <summary>
        /// Format applied to DataAprovacao before it is stored.
        /// </summary>
        private const string FormatoData = "yyyy-MM-dd";

        /// <summary>
        /// When two rows produce the same key, the later row overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, HoraExtraAtribuidaInfo> _hash = new Dictionary<string, HoraExtraAtribuidaInfo>();

        /// <summary>
        /// As horas extra semanais aprovadas dos professores (P_HoraExtraSemanal com data de aprovação), com o NIF
        /// e o nome de quem as aprovou.
        /// </summary>
        public HoraExtraAtribuidaSemanalLookup(IEnumerable<int> idsProfessor)
        {
            var ids = idsProfessor.Distinct().ToList();
            // With no ids the query is not run, and every lookup returns null.
            if (!ids.Any())
            {
                return;
            }

            // The LEFT JOIN keeps approved hours whose approver is not found. IdAprovador and
            // NomeAprovador are then null.
            var sql = "SELECT h.FK_Professor, h.AppItem, h.FK_Turma, h.FK_Disciplina, h.NumeroTurno, h.IdDia, h.HoraInicio, h.DataAprovacao, h.PrimeiraHora, p.NumeroContribuinte, p.Nome " +
                "FROM P_HoraExtraSemanal h LEFT JOIN " + SQL.GetBdName(BdItem.Ident) + ".dbo.D_Professor p ON p.PK_Professor = h.FK_ProfessorAprovador " +
                "WHERE h.DataAprovacao IS NOT NULL AND h.FK_Professor IN (" + string.Join(",", ids) + ")";
            foreach (DataRow r in SQL.Q(BdItem.Regular, sql, SQL.EmptyParam).Rows)
            {
                // IdDia and HoraInicio are keyed as text, so callers must pass them in the same
                // textual form to match.
                var key = GetKey(Convert.ToInt32(r["FK_Professor"]), (AppItem)Convert.ToInt32(r["AppItem"]), Convert.ToInt32(r["FK_Turma"]),
                    Convert.ToInt32(r["FK_Disciplina"]), Convert.ToInt32(r["NumeroTurno"]), Convert.ToString(r["IdDia"]), Convert.ToString(r["HoraInicio"]));
                _hash[key] = new HoraExtraAtribuidaInfo
                {
                    DataAprovacao = Convert.ToDateTime(r["DataAprovacao"]).ToString(FormatoData),
                    IdAprovador = r.IsNull("NumeroContribuinte") ? null : Convert.ToString(r["NumeroContribuinte"]),
                    NomeAprovador = r.IsNull("Nome") ? null : Convert.ToString(r["Nome"]),
                    PrimeiraHora = !r.IsNull("PrimeiraHora") && Convert.ToBoolean(r["PrimeiraHora"])
                };
            }
        }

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
            // The app is cast to int before joining. For example, teacher 5, app 1, class 20,
            // subject 30, shift 0, day "2" and hour "08:30" give "5#1#20#30#0#2#08:30".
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

            // Returns null when no approved overtime exists for that slot.
            return _hash.TryGetValue(key, out var record)
                ? record
                : null;
        }
    }
}
