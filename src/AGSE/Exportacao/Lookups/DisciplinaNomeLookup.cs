/*
 * Resolves short and long subject names for (app, subject id) pairs and loads all of them in the
 * constructor. The keys are deduplicated and split in two: EnsinoProfissional keys and every other
 * app. Each non-empty group goes to its own reader in one call, with only the distinct subject
 * ids. The reader's results are then copied back onto the full (app, id) keys. The getters read
 * only that dictionary and return "" for unknown pairs and for null names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core.Shared;
using InovarProfissionalDAL.DAL;
using InovarServices.EnsinoBasico;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    /// <summary>
    /// Tabela de nomes (reduzido/extenso) de disciplinas chaveada por (AppItem, PK da disciplina).
    /// O lookup por PK requer o app: no regular a disciplina resolve-se na base regular,
    /// no profissional na base profissional.
    /// Preenche num unico pedido por grupo de app.
    /// </summary>
    public class DisciplinaNomeLookup
    {
        /// <summary>
        /// Keyed by (AppItem as int, subject PK). Only pairs that the reader actually returned are
        /// stored.
        /// </summary>
        private readonly Dictionary<Tuple<int, int>, NomesDisciplina> _hash =
                    new Dictionary<Tuple<int, int>, NomesDisciplina>();

            public class NomesDisciplina
            {
                public string Reduzido { get; set; }
                public string Extenso { get; set; }
            }

            /// <summary>
            /// The public constructor binds the two database-backed readers, so the lookup is
            /// filled at construction.
            /// </summary>
            public DisciplinaNomeLookup(IEnumerable<Tuple<int, int>> chavesAppDisciplina)
                : this(chavesAppDisciplina, LerRegular, LerProfissional)
            {
            }

            /// <summary>Construtor injetavel: permite testar o preenchimento sem tocar na base.</summary>
            internal DisciplinaNomeLookup(
                IEnumerable<Tuple<int, int>> chavesAppDisciplina,
                Func<List<int>, Dictionary<int, NomesDisciplina>> lerRegular,
                Func<List<int>, Dictionary<int, NomesDisciplina>> lerProfissional)
            {
                // Distinct on Tuple compares by value, so repeated (app, id) pairs collapse before
                // any reader is called.
                var chaves = chavesAppDisciplina.Distinct().ToList();
                var profissional = (int)AppItem.EnsinoProfissional;

                // Every app other than EnsinoProfissional goes to the regular reader, so the
                // regular group can mix several app values.
                Ler(chaves.Where(c => c.Item1 != profissional).ToList(), lerRegular);
                Ler(chaves.Where(c => c.Item1 == profissional).ToList(), lerProfissional);
            }

            private void Ler(List<Tuple<int, int>> chaves, Func<List<int>, Dictionary<int, NomesDisciplina>> ler)
            {
                // An empty group skips the reader call entirely.
                if (!chaves.Any())
                {
                    return;
                }

                // The reader receives subject ids only. If the same id appears under two regular
                // apps, it is requested once and both keys share the returned NomesDisciplina.
                var hash = ler(chaves.Select(c => c.Item2).Distinct().ToList());

                foreach (var chave in chaves)
                {
                    NomesDisciplina nomes;
                    // Ids the reader did not return stay absent, and both getters then yield "".
                    if (hash.TryGetValue(chave.Item2, out nomes))
                    {
                        _hash[chave] = nomes;
                    }
                }
            }

            public string GetNomeReduzido(int appItem, int idDisciplina)
            {
                NomesDisciplina nomes;
                // A missing key and a null Reduzido both produce "".
                return _hash.TryGetValue(Tuple.Create(appItem, idDisciplina), out nomes)
                    ? (nomes.Reduzido ?? "") : "";
            }

            public string GetNomeExtenso(int appItem, int idDisciplina)
            {
                NomesDisciplina nomes;
                return _hash.TryGetValue(Tuple.Create(appItem, idDisciplina), out nomes)
                    ? (nomes.Extenso ?? "") : "";
            }

            /// <summary>
            /// Projects the service's entries into NomesDisciplina and keeps the service's own keys
            /// as subject ids.
            /// </summary>
            private static Dictionary<int, NomesDisciplina> LerRegular(List<int> ids)
            {
                return InovarServices.EnsinoBasico.UtilService.HashDisciplinas(ids)
                    .ToDictionary(
                        x => x.Key,
                        x => new NomesDisciplina { Reduzido = x.Value.NomeReduzido, Extenso = x.Value.NomeExtenso });
            }

            private static Dictionary<int, NomesDisciplina> LerProfissional(List<int> ids)
            {
                return InovarServices.EnsinoBasico.UtilService.HashDisciplinasProfissional(ids)
                    .ToDictionary(
                        x => x.Key,
                        x => new NomesDisciplina { Reduzido = x.Value.NomeReduzido, Extenso = x.Value.NomeExtenso });
            }
    }
}
