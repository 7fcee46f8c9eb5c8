using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_
{
    /// <summary>The site's users (D_Utilizador of the identity database).</summary>
    public static partial class UtilizadorService
    {
        /// <summary>The users' names by id; unknown ids are left out.</summary>
        public static Dictionary<int, string> HashNomesUtilizadores(int[] ids)
        {
            // An empty list would give "IN ()", which is not valid SQL, so no query is run and an
            // empty map is returned.
            if (ids == null || ids.Length == 0) return new Dictionary<int, string>();
            // The ids are ints, so the list holds only digits and commas; Distinct keeps repeated
            // ids out of the IN list.
            return SQL.Q(BdItem.Ident, "SELECT PK_Utilizador, Nome FROM D_Utilizador WHERE PK_Utilizador IN (" + string.Join(",", ids.Distinct()) + ")")
                .ToDictionary<int, string>("PK_Utilizador", "Nome");
        }
    }
}
