/*
 * Loads the MISI subject code and parameter once per instance, for every curricular matrix and
 * class row flagged for export, plus the names of the secondary subject types. The subject code is
 * the cod_disciplina field of the JSON held in Igefe. Parsing is cached per distinct JSON string.
 * GetDisciplina rebuilds the constructor's "matrix#class#app" key and returns null when the key is
 * absent. GetTipoDisciplinaSecundario returns "" for unknown ids.
 */
using ServiceStack;
using System.Collections.Generic;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using ServiceStack.Text;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class LessonDisciplinaLookup
    {
        /// <summary>
        /// The key is "matrix#class#app"; for example, matrix 12, class 340 and app 1 give
        /// "12#340#1".
        /// </summary>
        private readonly Dictionary<string, DisciplinaMisiInfo> _hash = new Dictionary<string, DisciplinaMisiInfo>();
        private readonly Dictionary<int, string> _tiposDisciplinaSecundario = new Dictionary<int, string>();

        // Carrega o codigo de disciplina (coluna D_DisciplinaTurmaMISI.Igefe, em JSON) e o
        // ParametroDisciplinaMISI das linhas com ExportarParaMISI = 1. Os JSON da coluna Igefe repetem-se;
        // o parse e deduplicado por string.
        public LessonDisciplinaLookup()
        {
            var disciplinaMisiRows = SQL.Q(BdItem.Inovar,
                "SELECT DISTINCT FK_MatrizCurricular, FK_Turma, AppItem, Igefe, ParametroDisciplinaMISI FROM D_DisciplinaTurmaMISI WHERE ExportarParaMISI = 1",
                SQL.EmptyParam).ToTypedList<DisciplinaMisiRow>();

            var igefeParseCache = new Dictionary<string, string>();
            foreach (var row in disciplinaMisiRows)
            {
                // AppItem acompanha a chave: turmas de ensino regular e profissional podem partilhar o mesmo
                // id em M_Turma (bases separadas).
                var key = row.FK_MatrizCurricular + "#" + row.FK_Turma + "#" + row.AppItem;
                // DISTINCT can still return several rows for one key when Igefe or the parameter
                // differ. The first row read wins.
                if (_hash.ContainsKey(key))
                {
                    continue;
                }

                string codDisciplina;
                // Empty or "{}" JSON yields "" without parsing.
                if (string.IsNullOrEmpty(row.Igefe) || row.Igefe == "{}")
                {
                    codDisciplina = "";
                }
                else if (!igefeParseCache.TryGetValue(row.Igefe, out codDisciplina))
                {
                    var disciplinaIgefe = row.Igefe.FromJson<DisciplinaIgefe>();
                    // A null parse result or a missing field both give "".
                    codDisciplina = disciplinaIgefe?.cod_disciplina ?? "";
                    // An empty code is cached too, so a repeated JSON string is never parsed
                    // twice.
                    igefeParseCache[row.Igefe] = codDisciplina;
                }

                _hash[key] = new DisciplinaMisiInfo
                {
                    CodDisciplina = codDisciplina,
                    ParametroDisciplinaMISI = row.ParametroDisciplinaMISI
                };
            }

            var tiposDisciplinaSecundario = SQL.Q(BdItem.Inovar,
                "SELECT DISTINCT Pk_TipoDisciplina, Designacao FROM C_TipoDisciplinaSecundario",
                SQL.EmptyParam).ToTypedList<TipoDisciplinaRow>();

            foreach (var row in tiposDisciplinaSecundario)
            {
                // If a type id repeats, the last row's designation wins.
                _tiposDisciplinaSecundario[row.Pk_TipoDisciplina] = row.Designacao;
            }
        }

        public DisciplinaMisiInfo GetDisciplina(
            int idMatrizCurricular,
            int idTurma,
            int appItem)
        {
            // Must match the key format built in the constructor.
            var key = idMatrizCurricular + "#" + idTurma + "#" + appItem;

            // null means the row is absent or was not flagged for export.
            return _hash.TryGetValue(key, out var info) ? info : null;
        }

        public class DisciplinaMisiInfo
        {
            public string CodDisciplina { get; set; }
            public string ParametroDisciplinaMISI { get; set; }
        }

        private class DisciplinaMisiRow
        {
            public int FK_MatrizCurricular { get; set; }
            public int FK_Turma { get; set; }
            public int AppItem { get; set; }
            public string Igefe { get; set; }
            public string ParametroDisciplinaMISI { get; set; }
        }

        private class TipoDisciplinaRow
        {
            public int Pk_TipoDisciplina { get; set; }
            public string Designacao { get; set; }
        }

        /// <summary>
        /// Designacao do tipo de disciplina secundario por pk
        /// </summary>
        public string GetTipoDisciplinaSecundario(int idTipoDisciplina)
        {
            // Returns "" for an unknown type id.
            return _tiposDisciplinaSecundario.TryGetValue(idTipoDisciplina, out var d) ? d : "";
        }
    }
}
