/*
 * Finds the recruitment group for a subject taught in a class, loading everything up front from
 * C_GrupoRecrutamentoDisciplina for the given school year or for rows with no year. Rows tied to a
 * specific class and AppItem become exceptions, and the remaining rows are keyed by subject and
 * teaching level. GetNivelPorTurma supplies each requested class's level, which
 * GetGrupoRecrutamento uses only after checking the exceptions. Two constructors attach a single
 * AppItem to every class id and then delegate to the main constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarMais.Core;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups {
    public class DisciplinaGrupoRecrutamentoLookup {
        private class GrupoRecrutamentoDisciplinaRow {
            public int IdDisciplina { get; set; }
            public int IdNivel { get; set; }
            public string GrupoRecrutamento { get; set; }
            public int? IdTurma { get; set; }
            public int? AppItem { get; set; }
        }

        private class TurmaAnoRow {
            public int PK_Turma { get; set; }
            public int FK_Ano { get; set; }
        }

        private class NomeAnoEscolarRow {
            public int PK_NomeAnoEscolar { get; set; }
            public int FK_NivelEnsino { get; set; }
        }

        /// <summary>
        /// This level is assigned directly to classes requested under MedioProfissional, without
        /// reading their school year.
        /// </summary>
        public const int NivelEnsinoProfissional = 46;

        private readonly Dictionary<string, string> _excecoes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _porNivel = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by (class id, AppItem). Tuple compares by value, so the fresh Tuple.Create in
        /// GetGrupoRecrutamento finds the stored entry.
        /// </summary>
        private readonly Dictionary<Tuple<int, AppItem>, int> _nivelPorTurma = new Dictionary<Tuple<int, AppItem>, int>();

        /// <summary>
        /// Treats every class as MedioRegular.
        /// </summary>
        public DisciplinaGrupoRecrutamentoLookup(IEnumerable<int> idsDisciplina, IEnumerable<int> idsTurma, int anoLetivo)
            : this(idsDisciplina, idsTurma.Select(id => Tuple.Create(id, AppItem.MedioRegular)), anoLetivo) {
        }

        public DisciplinaGrupoRecrutamentoLookup(IEnumerable<int> idsDisciplina, IEnumerable<int> idsTurma, AppItem appItem, int anoLetivo)
            : this(idsDisciplina, idsTurma.Select(id => Tuple.Create(id, appItem)), anoLetivo) {
        }

        public DisciplinaGrupoRecrutamentoLookup(IEnumerable<int> idsDisciplina, IEnumerable<Tuple<int, AppItem>> idsTurmaPorApp, int anoLetivo) {
            var ids = idsDisciplina.ToList();
            // With no subjects nothing is loaded, not even class levels, so every lookup returns
            // an empty string.
            if (!ids.Any()) {
                return;
            }

            _nivelPorTurma = GetNivelPorTurma(idsTurmaPorApp.ToList());

            string sql = "SELECT IdDisciplina, IdNivel, GrupoRecrutamento, IdTurma, AppItem " +
                "FROM C_GrupoRecrutamentoDisciplina " +
                "WHERE IdDisciplina IN (" + string.Join(",", ids) + ") AND (AnoLetivo IS NULL OR AnoLetivo = " + anoLetivo + ")";
            var rows = SQL.Q(BdItem.GestaoEscolar, sql)
                          .ToTypedList<GrupoRecrutamentoDisciplinaRow>();

            foreach (var row in rows) {
                // A row counts as an exception only if it has both IdTurma and AppItem. A row with
                // just one of them falls through to the level map.
                if (row.IdTurma.HasValue && row.AppItem.HasValue) {
                    _excecoes[GetChaveExcecao(row.IdDisciplina, row.AppItem.Value, row.IdTurma.Value)] = row.GrupoRecrutamento;
                    continue;
                }
                _porNivel[GetChaveNivel(row.IdDisciplina, row.IdNivel)] = row.GrupoRecrutamento;
            }
        }

        /// <summary>
        /// Runs the tuple overload with MedioRegular and keys the result by class id alone.
        /// Duplicate ids are already merged there, so ToDictionary meets no repeated key.
        /// </summary>
        public static Dictionary<int, int> GetNivelPorTurma(List<int> idsTurma) =>
            GetNivelPorTurma(idsTurma.Select(id => Tuple.Create(id, AppItem.MedioRegular)).ToList())
                .ToDictionary(kv => kv.Key.Item1, kv => kv.Value);

        public static Dictionary<Tuple<int, AppItem>, int> GetNivelPorTurma(List<Tuple<int, AppItem>> idsTurmaPorApp) {
            var dic = new Dictionary<Tuple<int, AppItem>, int>();
            if (!idsTurmaPorApp.Any()) {
                return dic;
            }

            // Shared across AppItem groups, so a school year whose level has already been read is
            // not queried again.
            var todosAnos = new Dictionary<int, int>();
            var pedidosPorApp = idsTurmaPorApp.GroupBy(x => x.Item2);
            foreach (var grupoApp in pedidosPorApp) {
                var idsTurmaApp = grupoApp.Select(x => x.Item1).Distinct().ToList();
                // Professional classes skip both queries and receive NivelEnsinoProfissional
                // directly.
                if (grupoApp.Key == AppItem.MedioProfissional) {
                    foreach (var idTurma in idsTurmaApp) {
                        dic[Tuple.Create(idTurma, grupoApp.Key)] = NivelEnsinoProfissional;
                    }
                    continue;
                }

                // FK_Ano guarda o IdNomeAnoEscolar (série)
                var turmas = SQL.Q(BdItem.Est, "SELECT PK_Turma, FK_Ano FROM M_Turma WHERE PK_Turma IN (" + string.Join(",", idsTurmaApp) + ")")
                                .ToTypedList<TurmaAnoRow>();

                var idsSeriePendentes = turmas.Select(t => t.FK_Ano).Distinct().Where(a => !todosAnos.ContainsKey(a)).ToList();
                if (idsSeriePendentes.Any()) {
                    var series = SQL.Q(BdItem.GestaoEscolar, "SELECT PK_NomeAnoEscolar, FK_NivelEnsino FROM D_NomeAnoEscolar WHERE PK_NomeAnoEscolar IN (" + string.Join(",", idsSeriePendentes) + ")")
                                    .ToTypedList<NomeAnoEscolarRow>();

                    foreach (var serie in series) {
                        todosAnos[serie.PK_NomeAnoEscolar] = serie.FK_NivelEnsino;
                    }
                }

                foreach (var turma in turmas) {
                    // A class whose year has no D_NomeAnoEscolar row gets no entry, so
                    // GetGrupoRecrutamento can match it only through an exception.
                    if (todosAnos.TryGetValue(turma.FK_Ano, out int fkNivelEnsino)) {
                        dic[Tuple.Create(turma.PK_Turma, grupoApp.Key)] = fkNivelEnsino;
                    }
                }
            }

            return dic;
        }

        private static string GetChaveExcecao(int idDisciplina, int appItem, int idTurma) => $"{idDisciplina}#{appItem}#{idTurma}";

        private static string GetChaveNivel(int idDisciplina, int idNivel) => $"{idDisciplina}#{idNivel}";

        /// <summary>
        /// Resolution order is the class-specific exception first, then the group for the class's
        /// level, and otherwise an empty string.
        /// </summary>
        public string GetGrupoRecrutamento(int idDisciplina, int idTurma, AppItem appItem) {
            if (_excecoes.TryGetValue(GetChaveExcecao(idDisciplina, (int)appItem, idTurma), out string grupoExcecao)) {
                return grupoExcecao;
            }

            if (_nivelPorTurma.TryGetValue(Tuple.Create(idTurma, appItem), out int fkNivelEnsino) &&
                _porNivel.TryGetValue(GetChaveNivel(idDisciplina, fkNivelEnsino), out string grupoNivel)) {
                return grupoNivel;
            }

            return "";
        }
    }
}
