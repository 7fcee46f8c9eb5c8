/*
 * Loads the approved weekly overtime of the given teachers once, into a map keyed by teacher,
 * application, weekday and start time. Callers then ask GetHoraExtra for a given occurrence. With
 * no teachers the map stays empty and every lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.HorasExtras
{
    /// <summary>The approved weekly overtime (P_HoraExtraSemanal) of the teachers: which lesson slots are paid as overtime.</summary>
    public partial class LookupHorasExtra
    {
        /// <summary>
        /// The key is "teacher#app#day#start"; when two rows share a key, the one read last is
        /// kept.
        /// </summary>
        private readonly Dictionary<string, HoraExtra> _hash = new Dictionary<string, HoraExtra>();

        public LookupHorasExtra(List<int> idsProfessor, DateTime de, DateTime ate)
        {
            if (idsProfessor == null || !idsProfessor.Any())
                return;
            // Comparing with midnight after ate takes in approvals made at any time on the ate
            // day.
            var linhas = SQL.Q(BdItem.Regular, "SELECT FK_Professor, AppItem, IdDia, HoraInicio, DataAprovacao FROM P_HoraExtraSemanal WHERE DataAprovacao IS NOT NULL AND DataAprovacao <= @ate AND FK_Professor IN (" + string.Join(",", idsProfessor.Distinct()) + ")",
                SQL.Parameter("ate", ate.Date.AddDays(1))).ToTypedList<HoraExtra>();
            foreach (var l in linhas)
                _hash[Chave(l.FK_Professor, l.AppItem, l.IdDia, l.HoraInicio)] = l;
        }

        private static string Chave(int idProfessor, int app, string idDia, string horaInicio) => string.Join("#", idProfessor, app, idDia, horaInicio);

        /// <summary>The approved overtime of the teacher's slot on that weekday and start, or null.</summary>
        public HoraExtra GetHoraExtra(int idProfessor, DateTime dia, string horaInicio, AppItem app)
        {
            HoraExtra ret;
            // The weekday is shifted by one, so Monday (1) looks up IdDia "2". An entry counts
            // only if approved by that day: approved 2024-03-05, it is null on Monday 2024-03-04
            // and returned on 2024-03-11.
            return _hash.TryGetValue(Chave(idProfessor, (int)app, ((int)dia.DayOfWeek + 1).ToString(), horaInicio), out ret) && ret.DataAprovacao.Date <= dia.Date ? ret : null;
        }

        public partial class HoraExtra
        {
            public int FK_Professor { get; set; }
            public int AppItem { get; set; }
            public string IdDia { get; set; }
            public string HoraInicio { get; set; }
            public DateTime DataAprovacao { get; set; }
        }
    }
}
