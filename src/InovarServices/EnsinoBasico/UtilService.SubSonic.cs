/*
 * Loads SubSonic active records by primary key into dictionaries: the group's schools, school-year
 * names, and the guardians of the identity and profissional databases. Each public method hands
 * Carregar the key column and a selector that reads the key from a record.
 */
using System.Collections.Generic;
using System.Linq;
using InovarDal.DALIDENT;
using SubSonic;
using ProfDAL = InovarProfissionalDAL.DAL;

namespace InovarServices.EnsinoBasico
{
    public static partial class UtilService
    {
        public static Dictionary<int, EscolasAgrupamento> HashEscolaAgrupamento(List<int> ids)
        {
            return Carregar<EscolasAgrupamento, EscolasAgrupamentoCollection>(ids, EscolasAgrupamento.Columns.Pk_EscolaAgrupamento, x => x.Pk_EscolaAgrupamento);
        }

        public static Dictionary<int, NomeAnoEscolar> HashNomeAnoEscolar(List<int> ids)
        {
            return Carregar<NomeAnoEscolar, NomeAnoEscolarCollection>(ids, NomeAnoEscolar.Columns.Pk_NomeAnoEscolar, x => x.Pk_NomeAnoEscolar);
        }

        public static Dictionary<int, EncarregadoEducacao> HashEncEdc(List<int> ids)
        {
            return Carregar<EncarregadoEducacao, EncarregadoEducacaoCollection>(ids, EncarregadoEducacao.Columns.Pk_EncarregadoEducacao, x => x.Pk_EncarregadoEducacao);
        }

        public static Dictionary<int, ProfDAL.EncarregadoEducacao> HashEncEdcProfissional(List<int> ids)
        {
            return Carregar<ProfDAL.EncarregadoEducacao, ProfDAL.EncarregadoEducacaoCollection>(ids, ProfDAL.EncarregadoEducacao.Columns.Pk_EncarregadoEducacao, x => x.Pk_EncarregadoEducacao);
        }

        /// <summary>
        /// T is the record type and TList its collection. The query builder comes from TList, and
        /// chave gives the dictionary key.
        /// </summary>
        private static Dictionary<int, T> Carregar<T, TList>(List<int> ids, string coluna, System.Func<T, int> chave)
            where T : ActiveRecord<T>, new()
            where TList : ActiveList<T, TList>, new()
        {
            var result = new Dictionary<int, T>();
            // Null ids are treated as an empty list, and repeated ids are removed.
            var distintos = (ids ?? new List<int>()).Distinct().ToList();
            // GetSplittedList cuts the ids into parts of up to 2000, and each part is loaded with
            // its own IN query.
            foreach (var parte in InovarDal.Utils.UtilService.GetSplittedList(distintos, 2000))
                foreach (var item in new TList().Where(coluna, Comparison.In, parte).Load())
                    result[chave(item)] = item;
            return result;
        }
    }
}
