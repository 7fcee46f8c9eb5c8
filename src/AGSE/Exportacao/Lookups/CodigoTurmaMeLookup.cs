/*
 * Resolves a class code for each (class, AppItem) pair. A grouped class is first redirected to its
 * principal class, and the codes of the principals are then fetched through TurmasIgefeFactory,
 * one call per AppItem. CarregarPrincipais must run before the grouping loop because Principal
 * reads the _principais map that it fills. GetCodigoTurmaME applies the same redirection when it
 * reads, so a caller can pass either the grouped id or the principal id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.DataAcessFactorys;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarMais.Core;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups {
    public class CodigoTurmaMeLookup {
        private class AgrupacaoRow {
            public int FK_TurmaPrincipal { get; set; }
            public int FK_TurmaAgrupada { get; set; }
            public int Regular { get; set; }
            public int Profissional { get; set; }
        }

        private readonly Dictionary<string, string> _hash = new Dictionary<string, string>();
        /// <summary>
        /// Maps "grouped id#appItem" to the principal class id. Entries are filled separately for
        /// MedioRegular and MedioProfissional according to the row's flags.
        /// </summary>
        private readonly Dictionary<string, int> _principais = new Dictionary<string, int>();

        public CodigoTurmaMeLookup(IEnumerable<Tuple<int, AppItem>> idsTurmaPorApp) {
            var pedidos = idsTurmaPorApp.ToList();
            CarregarPrincipais(pedidos);

            var pedidosPorApp = pedidos.GroupBy(x => x.Item2);
            foreach (var grupoApp in pedidosPorApp) {
                // Several grouped classes can share one principal, so Distinct sends each
                // principal only once. For example, classes 12 and 13 that both point to 10 under
                // MedioRegular request only 10.
                var idsTurmaPrincipais = grupoApp
                    .Select(x => Principal(x.Item1, grupoApp.Key))
                    .Distinct()
                    .ToList();

                var turmas = TurmasIgefeFactory.GetCodigosDGEstE(idsTurmaPrincipais, (int)grupoApp.Key);
                foreach (var turma in turmas) {
                    _hash[GetKey(turma.IdTurma, grupoApp.Key)] = turma.Codigo;
                }
            }
        }

        private void CarregarPrincipais(List<Tuple<int, AppItem>> pedidos) {
            // Ids of zero or below are dropped from the IN list. If none are left, the query is
            // skipped and every class maps to itself.
            var idsTurma = pedidos.Select(x => x.Item1).Where(id => id > 0).Distinct().ToList();
            if (!idsTurma.Any()) {
                return;
            }

            string sql = @"SELECT FK_TurmaPrincipal, FK_TurmaAgrupada
                        , CASE WHEN Regular <> 0 THEN 1 ELSE 0 END Regular
                        , CASE WHEN Profissional <> 0 THEN 1 ELSE 0 END Profissional
                    FROM M_TurmaAgrupadaParaMISI
                    WHERE FK_TurmaPrincipal IS NOT NULL AND FK_TurmaAgrupada IN (" + string.Join(",", idsTurma) + ")";

            var rows = SQL.Q(BdItem.Est, sql)
                          .ToTypedList<AgrupacaoRow>();

            foreach (var row in rows) {
                // A row with both flags set registers the same principal under both AppItem keys.
                // If several rows share a grouped id and flag, the last row read wins.
                if (row.Regular == 1) {
                    _principais[GetKey(row.FK_TurmaAgrupada, AppItem.MedioRegular)] = row.FK_TurmaPrincipal;
                }
                if (row.Profissional == 1) {
                    _principais[GetKey(row.FK_TurmaAgrupada, AppItem.MedioProfissional)] = row.FK_TurmaPrincipal;
                }
            }
        }

        private static string GetKey(int idTurma, AppItem appItem) => $"{idTurma}#{(int)appItem}";

        private int Principal(int idTurma, AppItem appItem) {
            // Falls back to the given id when no grouping row exists, so an ungrouped class looks
            // up its own code.
            return _principais.TryGetValue(GetKey(idTurma, appItem), out int principal) ? principal : idTurma;
        }

        public string GetCodigoTurmaME(int idTurma, AppItem appItem) {
            var idTurmaPrincipal = Principal(idTurma, appItem);
            // Returns an empty string when the factory returned no code for the principal.
            return _hash.TryGetValue(GetKey(idTurmaPrincipal, appItem), out string value) ? value : "";
        }
    }
}
