/*
 * Builds a map from (curriculum matrix, class, AppItem) to a subject code read from the Igefe JSON
 * column of D_DisciplinaTurmaMISI, keeping only rows with ExportarParaMISI = 1. The constructor
 * runs one query and parses each distinct JSON text only once. GetCodDisciplina then answers from
 * memory and returns an empty string for unknown keys. SemDisciplinaPorModulos turns the "--"
 * marker into an empty string and passes any other code through unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using ServiceStack;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups {
    public class DisciplinaCodeLookup {
        public const string CodDisciplinaPorModulos = "--";

        private class DisciplinaTurmaMisiRow {
            public int FK_MatrizCurricular { get; set; }
            public int FK_Turma { get; set; }
            public int AppItem { get; set; }
            public string Igefe { get; set; }
        }

        public static string SemDisciplinaPorModulos(string codDisciplina) =>
            codDisciplina == CodDisciplinaPorModulos ? "" : codDisciplina;

        private readonly Dictionary<string, string> _hash = new Dictionary<string, string>();

        public DisciplinaCodeLookup(IEnumerable<int> idsMatrizCurricular, IEnumerable<int> idsTurma, IEnumerable<AppItem> appItems) {
            var idsMatriz = idsMatrizCurricular.ToList();
            var idsT = idsTurma.ToList();
            var apps = appItems.ToList();

            // If any of the three lists is empty, the query is skipped because an empty IN list is
            // not valid SQL, and every lookup then returns an empty string.
            if (!idsMatriz.Any() || !idsT.Any() || !apps.Any()) {
                return;
            }

            string sql = @"SELECT FK_MatrizCurricular, FK_Turma, AppItem, Igefe
                     FROM D_DisciplinaTurmaMISI
                     WHERE FK_MatrizCurricular IN (" + string.Join(",", idsMatriz) + ") " +
                    "AND FK_Turma IN (" + string.Join(",", idsT) + ") " +
                    "AND AppItem IN (" + string.Join(",", apps.Select(a => (int)a)) + ") " +
                    "AND ExportarParaMISI = 1";

            var rows = SQL.Q(BdItem.Est, sql)
                          .ToTypedList<DisciplinaTurmaMisiRow>();

            // Caches the extracted code per raw JSON string, so rows that share identical Igefe
            // text are deserialized only once.
            var jsonCache = new Dictionary<string, string>();
            foreach (var row in rows) {
                if (string.IsNullOrEmpty(row.Igefe)) {
                    continue;
                }

                if (!jsonCache.TryGetValue(row.Igefe, out string codDisciplina)) {
                    var igefe = row.Igefe.FromJson<DisciplinaIgefe>();
                    // A null deserialization result or a missing cod_disciplina yields an empty
                    // string, which is still cached and stored for the key.
                    codDisciplina = igefe?.cod_disciplina ?? "";
                    jsonCache[row.Igefe] = codDisciplina;
                }
                _hash[GetKey(row.FK_MatrizCurricular, row.FK_Turma, row.AppItem)] = codDisciplina;
            }
        }

        /// <summary>
        /// Example: matrix 5, class 40 and AppItem value 2 give "5#40#2".
        /// </summary>
        private static string GetKey(int idMatrizCurricular, int fkTurma, int appItem) =>
            $"{idMatrizCurricular}#{fkTurma}#{appItem}";

        public string GetCodDisciplina(int idMatrizCurricular, int fkTurma, AppItem appItem) {
            return _hash.TryGetValue(GetKey(idMatrizCurricular, fkTurma, (int)appItem), out string value) ? value : "";
        }
    }
}
