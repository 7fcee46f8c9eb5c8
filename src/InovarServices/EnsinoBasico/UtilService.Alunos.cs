/*
 * Loads pupils' identity records, postal codes and recorrente guardians into dictionaries keyed by
 * their ids, with one query per call. Each method first turns null into an empty list and removes
 * duplicates. The postal code and guardian methods also drop ids that are not positive. When no
 * ids are left, the methods return an empty result without querying. Ids with no row are simply
 * absent from the dictionary.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarDal.DALIDENT;
using InovarDal.DALMISI;
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.EnsinoBasico
{
    public static partial class UtilService
    {
        /// <summary>The IdentAluno of each pupil id found.</summary>
        public static Dictionary<int, IdentAluno> DaIdentAlunos(List<int> idsAlunos)
        {
            var ids = (idsAlunos ?? new List<int>()).Distinct().ToList();
            if (!ids.Any())
            {
                return new Dictionary<int, IdentAluno>();
            }
            var alunos = new IdentAlunoCollection();
            // All the ids go into a single IN, and the first table of the data set fills the
            // collection.
            alunos.Load(DB.Select().From(IdentAluno.Schema).Where(IdentAluno.Columns.Pk_IdentAluno).In(ids).ExecuteDataSet().Tables[0]);
            // The key is the primary key, so no key repeats.
            return alunos.ToDictionary(x => x.Pk_IdentAluno);
        }

        /// <summary>The postal code of each id found.</summary>
        public static Dictionary<int, T_Codigos_Postai> HashCodigoPostal(IEnumerable<int> idsCodigosPostais)
        {
            // Ids of 0 or below are dropped. For example, {0, 15, 15, -1} leaves {15}.
            var ids = (idsCodigosPostais ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().ToList();
            if (!ids.Any())
            {
                return new Dictionary<int, T_Codigos_Postai>();
            }
            var cps = new T_Codigos_PostaiCollection();
            cps.Load(new SubSonic.Select().From(T_Codigos_Postai.Schema).Where(T_Codigos_Postai.Columns.Id).In(ids).ExecuteDataSet().Tables[0]);
            return cps.ToDictionary(x => x.Id);
        }

        public static Dictionary<int, InovarRecorrenteDAL.DAL.EncarregadoEducacao> HashEncEdcRecorrente(List<int> idsEEs)
        {
            // The name of the document-type column is passed in because the column list is shared
            // by a generic reader.
            return DaEncarregados<InovarRecorrenteDAL.DAL.EncarregadoEducacao>(BdItem.Recorrente, idsEEs, "IdTipoDoc").ToDictionary(x => x.Pk_EncarregadoEducacao);
        }

        /// <summary>
        /// Maps rows onto T by column name through ToTypedList, which is why EMAIL is aliased to
        /// Email.
        /// </summary>
        private static List<T> DaEncarregados<T>(BdItem bd, List<int> idsEEs, string colunaTipoDoc) where T : new()
        {
            var ids = (idsEEs ?? new List<int>()).Where(x => x > 0).Distinct().ToList();
            if (!ids.Any())
            {
                return new List<T>();
            }
            // colunaTipoDoc is spliced as text into the SELECT list.
            return SQL.Q(bd, "SELECT PK_EncarregadoEducacao, Nome, EMAIL AS Email, Telemovel, DocIdent, " + colunaTipoDoc + ", Tipo, FK_CodigoPostal, FK_Distrito, FK_Concelho, FK_Freguesia, Residencia " +
                "FROM D_EncarregadoEducacao WHERE PK_EncarregadoEducacao IN (" + ids.ToCsv() + ")").ToTypedList<T>();
        }
    }
}
