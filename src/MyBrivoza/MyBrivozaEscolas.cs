/*
 * Decides from a school's NIF whether it takes part in the MyBrivoza integration and which numeric
 * code it maps to. Each private method builds a new NIF-to-code dictionary on every call.
 * PodeEnviarMyBrivoza checks the active table, while UsaMyBrivoza and GetCodigoMyBrivoza check the
 * full table. A null or whitespace NIF is rejected before any lookup.
 */
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaEscolas
    {
        private static Dictionary<string, int> GetListaEscolas()
        {
            return new Dictionary<string, int>()
            {
                { "600074617", 5 },
                { "600074960", 6 },
                { "600083217", 7 },
                { "600083381", 8 },
                { "600074676", 9 },
                { "600085031", 10 },
                { "600082768", 11 },
                { "600074366", 12 },
                { "600074951", 13 },
                { "600085325", 14 },
                { "600074692", 15 },
            };
        }

        /// <summary>
        /// Both tables hold the same entries, so PodeEnviarMyBrivoza and UsaMyBrivoza give the same
        /// answer for every NIF. An entry removed only from this table would still get a code but
        /// could not be sent.
        /// </summary>
        private static Dictionary<string, int> GetListaEscolasAtivas()
        {
            return new Dictionary<string, int>()
            {
                { "600074617", 5 },
                { "600074960", 6 },
                { "600083217", 7 },
                { "600083381", 8 },
                { "600074676", 9 },
                { "600085031", 10 },
                { "600082768", 11 },
                { "600074366", 12 },
                { "600074951", 13 },
                { "600085325", 14 },
                { "600074692", 15 },
            };
        }

        public static bool PodeEnviarMyBrivoza(string nif)
        {
            if (string.IsNullOrWhiteSpace(nif))
                return false;
            // Keys must match exactly and are not trimmed, so " 600074617" returns false even
            // though "600074617" returns true.
            return GetListaEscolasAtivas().Keys.Contains(nif);
        }

        public static bool UsaMyBrivoza(string nif)
        {
            if (string.IsNullOrWhiteSpace(nif))
                return false;

            return GetListaEscolas().Keys.Contains(nif);
        }

        public static int? GetCodigoMyBrivoza(string nif)
        {
            if (string.IsNullOrWhiteSpace(nif))
                return null;

            var dic = GetListaEscolas();
            // For example, "600074960" yields 6, and an unknown NIF falls through to null.
            if (dic.ContainsKey(nif))
                return dic[nif];

            return null;
        }
    }
}
