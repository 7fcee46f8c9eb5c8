using System.Collections.Generic;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    public partial class UtilService
    {
        /// <summary>"('a','b')": the texts as an SQL IN list, quotes doubled.</summary>
        public static string BuildIN(IEnumerable<string> valores)
        {
            // Quotes are doubled and null becomes empty: O'Neil gives 'O''Neil'.
            var lista = valores.Select(v => "'" + (v ?? "").Replace("'", "''") + "'").ToList();
            // An empty input gives "(NULL)", so "IN (NULL)" stays valid SQL and matches no row.
            return "(" + (lista.Any() ? string.Join(",", lista) : "NULL") + ")";
        }

        /// <summary>"(1,2)": the ids as an SQL IN list, each between the quote given ("" for numbers).</summary>
        public static string BuildIN(List<int> valores, string aspas)
        {
            // For example, [1,2] with "" gives "(1,2)", and with "'" gives "('1','2')".
            var lista = valores.Select(v => aspas + v + aspas).ToList();
            return "(" + (lista.Any() ? string.Join(",", lista) : "NULL") + ")";
        }
    }
}
