using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_.MISI
{
    /// <summary>The levels of teaching the code names; the professional level is 46.</summary>
    public enum NivelEnsinoENSINOBASICO
    {
        Profissional = 46
    }

    /// <summary>The levels of teaching (D_NivelEnsino).</summary>
    public partial class NivelEnsino
    {
        public Dictionary<int, string> GetAllIn(IEnumerable<int> ids)
        {
            // Duplicates are removed before the emptiness check, so each id appears once in the IN
            // list. A null ids throws here.
            var lista = ids.Distinct().ToList();
            // An empty set returns an empty dictionary rather than sending "IN ()".
            if (!lista.Any()) return new Dictionary<int, string>();
            return SQL.Q(BdItem.Ident, "SELECT PK_NivelEnsino, Designacao FROM D_NivelEnsino WHERE PK_NivelEnsino IN (" + string.Join(",", lista) + ")")
                .ToDictionary("PK_NivelEnsino", "Designacao");
        }
    }
}
