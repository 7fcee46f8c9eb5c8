/*
 * Builds an in-memory map from (oferta-turno id, app) to the cod_disciplina read from the Igefe
 * JSON of disciplines flagged ExportarParaMISI = 1, so GetCodDisciplina can answer without
 * touching the database. Each constructor runs its query or queries up front and hands the rows to
 * PreencherHash, which fills the shared _hash. GetRows picks the database and join shape from the
 * origin app. The three constructors differ only in how the work is split: one Gestão query, one
 * query routed by a single origin app, or one query per app found in the input pairs. A lookup
 * that finds nothing returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarMais.Core.Extensions.Data;
using ServiceStack;
using ServiceStack.Text;
using InovarServices;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class DisciplinaCodeLookupByOfertaTurno
    {
        /// <summary>
        /// Key is "{idOfertaTurno}#{appItem as int}" from GetKey; the value is the parsed
        /// cod_disciplina, which can be "".
        /// </summary>
        private readonly Dictionary<string, string> _hash = new Dictionary<string, string>();

        /// <summary>
        /// Carrega todas as disciplinas (com Igefe) das ofertas-turno do lote numa só query ao BD de Gestão
        /// (MISI), para todas as apps indicadas.
        /// </summary>
        public DisciplinaCodeLookupByOfertaTurno(IEnumerable<int> idsOfertaTurno, IEnumerable<AppItem> appItems)
        {
            // Both sequences are materialised once, so the emptiness check and the IN lists reuse
            // them instead of enumerating the source again.
            var idsList = idsOfertaTurno.ToList();
            var appsList = appItems.ToList();
            // Returning here keeps an empty IN list out of the query; the map stays empty and
            // every GetCodDisciplina call returns "".
            if (!idsList.Any() || !appsList.Any())
            {
                return;
            }

            // Ids and app enum values (cast to int) become comma lists, e.g. ids [10, 12] give "IN
            // (10,12)". The join to the offer goes through FK_MatrizCurricular only, the same
            // shape as the non-Profissional branch of GetRows.
            var sql = $@"SELECT ot.PK_OfertaTurno, d.AppItem, d.Igefe 
									 FROM D_DisciplinaTurmaMISI d 
									 JOIN M_OfertaCurricular o ON d.FK_MatrizCurricular = o.FK_MatrizCurricular 
									 JOIN M_OfertaTurno ot ON o.PK_OfertaCurricular = ot.FK_OfertaCurricular 
									 WHERE ot.PK_OfertaTurno IN ({string.Join(",", idsList)}) 
									 AND d.AppItem IN ({string.Join(",", appsList.Select(a => (int)a))})
									 AND d.ExportarParaMISI = 1";

            var registos = SQL.Q(BdItem.Gestao, sql, SQL.EmptyParam).ToTypedList<OfertaTurnoDisciplinaRow>();
            PreencherHash(registos);
        }

        /// <summary>
        /// Com app de origem: uma só query, no BD correspondente à app de origem.
        /// </summary>
        public DisciplinaCodeLookupByOfertaTurno(IEnumerable<int> idsOfertaTurno, IEnumerable<AppItem> appItems, AppItem origemApp)
        {
            var idsList = idsOfertaTurno.ToList();
            var appsList = appItems.ToList();
            if (!idsList.Any() || !appsList.Any())
            {
                return;
            }

            // Unlike the first constructor, the database here follows origemApp through GetRows,
            // while appsList still filters the AppItem column.
            PreencherHash(GetRows(idsList, appsList, origemApp));
        }

        /// <summary>
        /// Uma query por app de origem, com as ofertas-turno dessa app.
        /// </summary>
        public DisciplinaCodeLookupByOfertaTurno(IEnumerable<Tuple<int, AppItem>> idsOfertaTurnoPorApp)
        {
            // Groups pairs by app and removes repeated ids per app, so (5,A),(5,A),(7,A),(9,B)
            // gives one query for A with [5,7] and one for B with [9]; every group writes into the
            // same _hash.
            var grupos = idsOfertaTurnoPorApp
                .GroupBy(x => x.Item2)
                .Select(g => new
                {
                    App = g.Key,
                    Ids = g.Select(x => x.Item1).Distinct().ToList()
                });

            foreach (var g in grupos)
            {
                if (!g.Ids.Any())
                {
                    continue;
                }

                // Each group filters AppItem to its own app and also passes it as origin, so
                // Profissional ids are read from the Profissional database.
                PreencherHash(GetRows(g.Ids, new List<AppItem> { g.App }, g.App));
            }
        }

        /// <summary>
        /// Profissional no BD Profissional (com a tabela MISI do BD de Gestão); as restantes apps no BD de Gestão (MISI).
        /// </summary>
        private static List<OfertaTurnoDisciplinaRow> GetRows(List<int> ofertaTurnoList, List<AppItem> appList, AppItem origemApp)
        {
            // Profissional joins through C_DistribuicaoCurricular, also matches FK_Turma, and
            // reads D_DisciplinaTurmaMISI across databases by prefixing the Gestão database name;
            // other apps use the Gestão query joined on the matrix alone.
            if (origemApp == AppItem.PROFISSIONAL)
            {
                // Without the Profissional subsystem no query runs, so those oferta-turno ids
                // resolve to "".
                if (!SubSistema.TemProfissional(false))
                {
                    return new List<OfertaTurnoDisciplinaRow>();
                }

                var bd = BdItem.Profissional;
                var sqlProf = $@"SELECT ot.PK_OfertaTurno, dtmisi.AppItem, dtmisi.Igefe 
									 FROM M_OfertaTurno ot 
									 JOIN M_OfertaCurricular oc ON ot.FK_OfertaCurricular = oc.PK_OfertaCurricular 
									 JOIN C_DistribuicaoCurricular dd ON oc.FK_DistribuicaoCurricular = dd.PK_DistribuicaoCurricular
									 JOIN {SQL.GetBdName(BdItem.Gestao)}.dbo.D_DisciplinaTurmaMISI dtmisi ON dd.FK_MatrizCurricular = dtmisi.FK_MatrizCurricular
                   AND oc.FK_Turma = dtmisi.FK_Turma
									 WHERE ot.PK_OfertaTurno IN ({string.Join(",", ofertaTurnoList)})
									 AND dtmisi.AppItem IN ({string.Join(",", appList.Select(a => (int)a))})
									 AND dtmisi.ExportarParaMISI = 1";
                return SQL.Q(bd, sqlProf, SQL.EmptyParam).ToTypedList<OfertaTurnoDisciplinaRow>();
            }

            var sqlMISI = $@"SELECT ot.PK_OfertaTurno, d.AppItem, d.Igefe 
									 FROM D_DisciplinaTurmaMISI d 
									 JOIN M_OfertaCurricular o ON d.FK_MatrizCurricular = o.FK_MatrizCurricular 
									 JOIN M_OfertaTurno ot ON o.PK_OfertaCurricular = ot.FK_OfertaCurricular 
									 WHERE ot.PK_OfertaTurno IN ({string.Join(",", ofertaTurnoList)}) 
									 AND d.AppItem IN ({string.Join(",", appList.Select(a => (int)a))})
									 AND d.ExportarParaMISI = 1";

            return SQL.Q(BdItem.Gestao, sqlMISI, SQL.EmptyParam).ToTypedList<OfertaTurnoDisciplinaRow>();
        }

        /// <summary>
        /// Rows for the same key overwrite each other, so when a (oferta-turno, app) pair matches
        /// several disciplines, the last row returned wins; the queries set no ORDER BY.
        /// </summary>
        private void PreencherHash(List<OfertaTurnoDisciplinaRow> rows)
        {
            // Igefe idêntico (mesma disciplina/plano em vários cursos do lote) partilha a mesma entrada
            // parseada — evita N parses sobre o mesmo JSON.
            var cache = new Dictionary<string, string>();

            foreach (var row in rows)
            {
                // Rows with null or empty Igefe add no entry, and lookups for them return "".
                if (string.IsNullOrEmpty(row.Igefe))
                {
                    continue;
                }

                if (!cache.TryGetValue(row.Igefe, out var codDisciplina))
                {
                    // If deserialising yields null or cod_disciplina is null, "" is stored, and
                    // that "" is cached as well, so the same Igefe text is not parsed again.
                    codDisciplina = row.Igefe.FromJson<DisciplinaIgefe>()?.cod_disciplina ?? "";
                    cache[row.Igefe] = codDisciplina;
                }

                _hash[GetKey(row.PK_OfertaTurno, row.AppItem)] = codDisciplina;
            }
        }

        /// <summary>
        /// e.g. oferta-turno 42 and app value 1 give "42#1"; the separator keeps (1, 23) and (12,
        /// 3) apart.
        /// </summary>
        private static string GetKey(int idOfertaTurno, int appItem)
        {
            return $"{idOfertaTurno}#{appItem}";
        }

        /// <summary>
        /// Returns "" both for a pair that was never loaded and for one loaded without a code; the
        /// caller cannot tell the two apart.
        /// </summary>
        public string GetCodDisciplina(int idOfertaTurno, AppItem appItem)
        {
            if (!_hash.TryGetValue(GetKey(idOfertaTurno, (int)appItem), out var codDisciplina))
            {
                return "";
            }

            return codDisciplina;
        }

        /// <summary>
        /// Property names match the SELECT columns. AppItem is an int because the column holds the
        /// enum's numeric value and GetKey takes int.
        /// </summary>
        private class OfertaTurnoDisciplinaRow
        {
            public int PK_OfertaTurno { get; set; }
            public int AppItem { get; set; }
            public string Igefe { get; set; }
        }
    }
}
