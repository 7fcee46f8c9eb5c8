/*
 * Builds id-keyed lookups from the general and identity databases, and reads and writes school
 * preferences. Preferences are stored as JSON text under a key, so Get<T> must ask for a type that
 * is compatible with what Save<T> wrote.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using Newtonsoft.Json;

namespace InovarServices
{
    public static partial class LoaderHelpers
    {
        /// <summary>The MISI nationalities (countries): id → ISO code.</summary>
        public static IDictionary<int, string> GetNacionalidades()
        {
            // The whole table is read, with no filter.
            return SQL.Q(BdItem.Geral, "SELECT PK_NacionalidadeMISI, Sigla FROM Nacionalidade_MISI").ToDictionary<int, string>("PK_NacionalidadeMISI", "Sigla");
        }

        /// <summary>The teachers' tax numbers (NIF), by teacher id; teachers without one are left out.</summary>
        public static Dictionary<int, string> GetHashProfessoresNif(List<int> idsProfessor)
        {
            // With no ids it returns an empty map without querying, which avoids an empty IN ()
            // list.
            if (idsProfessor == null || idsProfessor.Count == 0) return new Dictionary<int, string>();
            // Duplicate ids are removed. Teachers whose tax number is null or blank are excluded
            // in SQL.
            return SQL.Q(BdItem.Ident, "SELECT PK_Professor, NumeroContribuinte FROM D_Professor WHERE NumeroContribuinte IS NOT NULL AND NumeroContribuinte <> '' AND PK_Professor IN (" + string.Join(",", idsProfessor.Distinct()) + ")")
                .ToDictionary<int, string>("PK_Professor", "NumeroContribuinte");
        }
    }

    /// <summary>The school's preferences, one value a key (table Preferencia of the identity database), kept as JSON.</summary>
    public static partial class PreferenceService
    {
        public static T Get<T>(string chave)
        {
            var dt = SQL.Q(BdItem.Ident, "SELECT Valor FROM Preferencia WHERE Chave = @chave", SQL.Parameter("chave", chave));
            var valor = dt.FirstCell<string>(null);
            // A missing key or an empty value gives default(T): 0 for numbers and null for
            // classes.
            return string.IsNullOrEmpty(valor) ? default(T) : JsonConvert.DeserializeObject<T>(valor);
        }

        public static void Save<T>(string chave, T valor)
        {
            var json = JsonConvert.SerializeObject(valor);
            // It tries an update first and inserts only when no row was changed, so each key keeps
            // a single row.
            if (SQL.X(BdItem.Ident, "UPDATE Preferencia SET Valor = @valor WHERE Chave = @chave", SQL.Parameter("chave", chave), SQL.Parameter("valor", json)) == 0)
                SQL.X(BdItem.Ident, "INSERT INTO Preferencia (Chave, Valor) VALUES (@chave, @valor)", SQL.Parameter("chave", chave), SQL.Parameter("valor", json));
        }
    }
}
