/*
 * Holds teachers' non-teaching activities for one school year, keyed by teacher, activity and
 * turma, so GetInfo can answer per (professor, cargo, turma) without further queries. The
 * constructor takes the distinct teacher ids from the input keys and runs one query against
 * P_ProfessorActividadesNaoLectivas in the Gestão database. For each row it stores the row key and
 * date range, and a combination that was not loaded returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarMais.Core.Extensions.Data;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class ProfessorActividadeNaoLectivaLookup
    {
        private readonly Dictionary<string, ProfessorActividadeInfo> _hash = new Dictionary<string, ProfessorActividadeInfo>();

        /// <summary>
        /// Carrega, de uma vez, todas as actividades não lectivas, no ano lectivo indicado, dos professores
        /// presentes nas chaves (Professor, Cargo, Turma).
        /// </summary>
        public ProfessorActividadeNaoLectivaLookup(int anoLetivo, IEnumerable<Tuple<int, int, int>> chavesProfessorCargoTurma)
        {
            var chaves = chavesProfessorCargoTurma.ToList();
            if (!chaves.Any())
            {
                return;
            }

            // Only teacher ids filter the query; the cargo and turma parts of the keys are not
            // used, so every activity of those teachers in the year is loaded. For example, keys
            // (7,2,30) and (7,3,31) give IN (7).
            var idsProfessor = chaves.Select(c => c.Item1).Distinct().ToList();

            var sql = $@"SELECT PK_ProfessorActividadeNaoLectiva, FK_Professor, FK_ActividadeNaoLectiva, FK_Turma, Inicio, Termo 
									 FROM P_ProfessorActividadesNaoLectivas 
									 WHERE AnoLectivo = {anoLetivo} AND FK_Professor IN ({string.Join(",", idsProfessor)})";

            var linhas = SQL.Q(BdItem.Gestao, sql, SQL.EmptyParam).ToTypedList<ProfessorActividadeRow>();
            foreach (var linha in linhas)
            {
                // FK_ActividadeNaoLectiva fills the key slot that GetInfo calls idCargo, so the
                // cargo passed in must be the activity id. If a teacher has the same activity
                // twice for one turma in the year, the last row returned wins.
                _hash[GetKey(linha.FK_Professor, linha.FK_ActividadeNaoLectiva, linha.FK_Turma)] =
                    new ProfessorActividadeInfo
                    {
                        Pk = linha.PK_ProfessorActividadeNaoLectiva,
                        Inicio = linha.Inicio,
                        Termo = linha.Termo
                    };
            }
        }

        /// <summary>
        /// e.g. teacher 7, activity 2 and turma 30 give "7#2#30".
        /// </summary>
        private static string GetKey(int idProfessor, int idCargo, int idTurma)
        {
            return $"{idProfessor}#{idCargo}#{idTurma}";
        }

        /// <summary>
        /// Info do slot da actividade de (professor, cargo, turma) no ano carregado; null quando não existe.
        /// </summary>
        public ProfessorActividadeInfo GetInfo(int idProfessor, int idCargo, int idTurma)
        {
            if (!_hash.TryGetValue(GetKey(idProfessor, idCargo, idTurma), out var info))
            {
                return null;
            }

            return info;
        }

        public class ProfessorActividadeInfo
        {
            public int Pk { get; set; }
            public DateTime Inicio { get; set; }
            public DateTime Termo { get; set; }
        }

        private class ProfessorActividadeRow
        {
            public int PK_ProfessorActividadeNaoLectiva { get; set; }
            public int FK_Professor { get; set; }
            public int FK_ActividadeNaoLectiva { get; set; }
            public int FK_Turma { get; set; }
            public DateTime Inicio { get; set; }
            public DateTime Termo { get; set; }
        }
    }
}
