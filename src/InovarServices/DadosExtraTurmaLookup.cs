/*
 * Loads per-class extra data lazily and in batches. The first Get for a given application and
 * result type fetches, in one factory call, the data of every class of that application passed to
 * the constructor, and caches it by class id. Later Gets for the same pair only read that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.DataAcessFactorys;
using InovarMais.Core.Shared;

namespace InovarServices
{
    /// <summary>The DadosExtra of a set of classes, loaded once per application.</summary>
    public class DadosExtraTurmaLookup
    {
        private readonly List<Tuple<AppItem, int>> _turmas;
        private readonly Dictionary<Tuple<AppItem, Type>, Dictionary<int, object>> _cache = new Dictionary<Tuple<AppItem, Type>, Dictionary<int, object>>();

        public DadosExtraTurmaLookup(IEnumerable<Tuple<AppItem, int>> turmas)
        {
            _turmas = turmas.ToList();
        }

        public T Get<T>(AppItem app, int idTurma) where T : class
        {
            var key = Tuple.Create(app, typeof(T));
            Dictionary<int, object> dados;
            if (!_cache.TryGetValue(key, out dados))
            {
                // Classes of other applications are filtered out; a class id that is absent from
                // the constructor's list gets null.
                var ids = _turmas.Where(t => t.Item1 == app).Select(t => t.Item2).ToList();
                _cache[key] = dados = DadosExtraTurmaFactory.GetService(app).GetMany<T>(ids).ToDictionary(x => x.Key, x => (object)x.Value);
            }
            object valor;
            return dados.TryGetValue(idTurma, out valor) ? (T)valor : null;
        }
    }
}
