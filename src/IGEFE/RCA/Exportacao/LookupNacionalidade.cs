/*
 * Caches trimmed nationality codes by id and passes "PT" to Try as the fallback for any id not in
 * the cache.
 */
using InovarMais.Core.Extensions.Collections;
using InovarServices;
using System.Linq;
using System.Collections.Generic;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao
{
    public class LookupNacionalidade
    {
        private readonly Dictionary<int, string> _hash;

        public LookupNacionalidade()
        {
            _hash = LoaderHelpers.GetNacionalidades().ToDictionary(kv => kv.Key, kv => kv.Value.Trim());
            // Id 0 is dropped, so it takes the fallback and counts as missing in EmFalta;
            // whitespace-only codes also count as missing once trimmed.
            _hash.Remove(0);
        }

        public string GetNacionalidade(int id)
        {
            return _hash.Try(id, "PT");
        }

        public bool EmFalta(int id)
        {
            return !_hash.TryGetValue(id, out string v) || string.IsNullOrEmpty(v);
        }
    }
}
