using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    /// <summary>Grupo de recrutamento (AGSE) dos professores, de D_ProfessorGrupo.IdEnumGrupo</summary>
    public class GrupoRecrutamentoLookup
    {
        /// <summary>
        /// Distinct export groups per teacher. Codes that map to "" are left out, so a teacher with
        /// only such codes has no entry.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> _hash =
            new Dictionary<int, HashSet<string>>();

        private readonly Dictionary<int, string> _primeiro =
            new Dictionary<int, string>();

        public GrupoRecrutamentoLookup(IEnumerable<int> idsProfessor)
        {
            var ids = idsProfessor.ToList();

            // With no teachers nothing is loaded, so every getter returns "".
            if (!ids.Any())
            {
                return;
            }

            // Grupos de todos os professores pedidos num unico pedido
            var query = $"SELECT FK_Professor, IdEnumGrupo FROM D_ProfessorGrupo WHERE FK_Professor IN ({string.Join(",", ids)})";

            var rows = SQL.Q(BdItem.InovarRecorrente, query, SQL.EmptyParam).ToTypedList<ProfessorGrupoRow>();

            // Cada código de grupo mapeia para o grupo de recrutamento AGSE; código
            // fora do conjunto exportado devolve "" e é ignorado.
            foreach (var row in rows)
            {
                var grupo = HorarioBaseManagerService.GrupoDoDocente(row.IdEnumGrupo);

                if (grupo == "")
                {
                    continue;
                }

                if (!_hash.TryGetValue(row.FK_Professor, out var conjunto))
                {
                    conjunto = new HashSet<string>();
                    _hash[row.FK_Professor] = conjunto;
                }

                conjunto.Add(grupo);
            }

            // Primeiro grupo exportável de cada professor, pela ordem dos códigos de grupo
            foreach (var grp in rows.Where(r => !string.IsNullOrWhiteSpace(r.IdEnumGrupo)).GroupBy(r => r.FK_Professor))
            {
                // Codes sort as strings, so "110" comes before "91". Codes that map to "" are
                // skipped. The result is "" when none exports.
                _primeiro[grp.Key] = grp
                    .Select(r => r.IdEnumGrupo)
                    .OrderBy(x => x)
                    .Select(HorarioBaseManagerService.GrupoDoDocente)
                    .FirstOrDefault(g => g != "") ?? "";
            }
        }

        /// <summary>
        /// Returns one element of the set even when the teacher has several.
        /// GetGrupoRecrutamentoSeUnico returns "" in that case.
        /// </summary>
        public string GetGrupoRecrutamento(int idProfessor)
        {
            // Sem registo de grupo: string.Empty
            return _hash.TryGetValue(idProfessor, out var grupos) ? grupos.First() : "";
        }

        /// <summary>"" se o professor tem mais de um grupo ou não tem grupo</summary>
        public string GetGrupoRecrutamentoSeUnico(int idProfessor)
        {
            return _hash.TryGetValue(idProfessor, out var grupos) && grupos.Count == 1 ? grupos.First() : "";
        }

        /// <summary>Primeiro grupo do historial ("" se não há)</summary>
        public string GetPrimeiroGrupo(int idProfessor)
        {
            return _primeiro.TryGetValue(idProfessor, out var g) ? g : "";
        }

        private class ProfessorGrupoRow
        {
            public int FK_Professor { get; set; }
            public string IdEnumGrupo { get; set; }
        }
    }
}
