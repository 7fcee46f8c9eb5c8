/*
 * Reads per-class settings objects stored as JSON inside M_Turma.DadosExtra. GetService picks the
 * Profissional or Regular database from the application, and GetMany loads every requested class
 * in one query. For each row it takes, from the row's JSON map, the entry named after T and
 * deserializes it into T, keyed by class id.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Shared;
using Newtonsoft.Json;

namespace InovarDal.DataAcessFactorys
{
    public interface IDadosExtraTurmaService
    {
        Dictionary<int, T> GetMany<T>(IEnumerable<int> idsTurmas) where T : class;
    }

    /// <summary>M_Turma.DadosExtra holds a JSON object: the name of each settings type and its JSON.</summary>
    public static class DadosExtraTurmaFactory
    {
        public static IDadosExtraTurmaService GetService(AppItem app)
        {
            return new DadosExtraTurmaService(app == AppItem.Profissional ? BdItem.Profissional : BdItem.Regular);
        }

        private class DadosExtraTurmaService : IDadosExtraTurmaService
        {
            private readonly BdItem _bd;

            public DadosExtraTurmaService(BdItem bd)
            {
                _bd = bd;
            }

            public Dictionary<int, T> GetMany<T>(IEnumerable<int> idsTurmas) where T : class
            {
                var ret = new Dictionary<int, T>();
                // Null or empty input returns an empty dictionary without querying, so the IN list
                // is never empty.
                if (idsTurmas == null || !idsTurmas.Any()) return ret;
                var dt = SQL.Q(_bd, "SELECT PK_Turma, DadosExtra FROM M_Turma WHERE PK_Turma IN (" + string.Join(",", idsTurmas.Distinct()) + ")");
                foreach (DataRow row in dt.Rows)
                {
                    var dados = row["DadosExtra"] as string;
                    if (string.IsNullOrEmpty(dados)) continue;
                    string json;
                    // The map key is the simple type name, e.g. ConfigTurmaAvaliacao; classes
                    // without that entry, or whose entry is null, are left out of the result.
                    if (JsonConvert.DeserializeObject<Dictionary<string, string>>(dados).TryGetValue(typeof(T).Name, out json) && json != null)
                        ret[System.Convert.ToInt32(row["PK_Turma"])] = JsonConvert.DeserializeObject<T>(json);
                }
                return ret;
            }
        }
    }
}
