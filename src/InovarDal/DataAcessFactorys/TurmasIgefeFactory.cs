/*
 * Fetches the DGEstE codes of a set of classes for one application from D_TurmaMISI in the Est
 * database, aliasing the columns to CodigoTurmaDGEstE's property names.
 */
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarDal.DataAcessFactorys
{
    /// <summary>The national (DGEstE) code of a class.</summary>
    public partial class CodigoTurmaDGEstE
    {
        public int IdTurma { get; set; }
        public string Codigo { get; set; }
    }

    public static partial class TurmasIgefeFactory
    {
        /// <summary>The DGEstE codes of the classes of an application (D_TurmaMISI).</summary>
        public static List<CodigoTurmaDGEstE> GetCodigosDGEstE(List<int> idsTurma, int appItem)
        {
            // Drops non-positive ids and duplicates, so [0, 4, 4, -1, 9] becomes [4, 9].
            var ids = idsTurma.Where(i => i > 0).Distinct().ToList();
            if (!ids.Any()) return new List<CodigoTurmaDGEstE>();
            // The aliases IdTurma and Codigo are what let ToTypedList match the columns to the
            // properties.
            return SQL.Q(BdItem.Est, "SELECT FK_Turma IdTurma, CodigoDGEstE Codigo FROM D_TurmaMISI WHERE AppItem = " + appItem + " AND FK_Turma IN (" + string.Join(",", ids) + ")")
                .ToTypedList<CodigoTurmaDGEstE>();
        }
    }
}
