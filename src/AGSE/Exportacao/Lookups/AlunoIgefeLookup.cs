/*
 * Loads the ID_IGEFE value of each requested student in one query against GestaoEscolar and keeps
 * it in a dictionary keyed by PK_IdentAluno. GetIgefe answers from memory and returns an empty
 * string for any student the query did not return.
 */
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarMais.Core;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups {
    public class AlunoIgefeLookup {
        private readonly Dictionary<int, string> _hash = new Dictionary<int, string>();

        private class IdentAlunoRow {
            public int PK_IdentAluno { get; set; }
            public string ID_IGEFE { get; set; }
        }

        public AlunoIgefeLookup(IEnumerable<int> idsAluno) {
            var ids = idsAluno.ToList();
            // An empty id list skips the query, since an empty IN list is not valid SQL, and every
            // lookup then returns an empty string.
            if (!ids.Any()) {
                return;
            }

            string sql = $"SELECT PK_IdentAluno, ID_IGEFE FROM I_IdentAluno WHERE PK_IdentAluno IN ({string.Join(",", ids)})";
            var rows = SQL.Q(BdItem.GestaoEscolar, sql)
                          .ToTypedList<IdentAlunoRow>();

            foreach (var row in rows) {
                _hash[row.PK_IdentAluno] = row.ID_IGEFE;
            }
        }

        public string GetIgefe(int idAluno) {
            return _hash.TryGetValue(idAluno, out string value) ? value : "";
        }
    }
}
