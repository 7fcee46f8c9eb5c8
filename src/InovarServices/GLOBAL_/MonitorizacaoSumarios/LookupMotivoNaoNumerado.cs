/*
 * Loads, once and at construction, the reason recorded for each of the given sumários and then
 * answers lookups from memory without further queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_.MonitorizacaoSumarios
{
    /// <summary>The reason (D_MotivosSumarioNaoNumerado) recorded on sumários that are not numbered.</summary>
    public partial class LookupMotivoNaoNumerado
    {
        private readonly Dictionary<int, int> _motivos = new Dictionary<int, int>();

        public LookupMotivoNaoNumerado(List<int> idsSumario)
        {
            // For a null or empty list nothing is queried, and every GetMotivo then returns null.
            if (idsSumario == null || !idsSumario.Any())
                return;
            foreach (DataRow r in SQL.Q(BdItem.Regular, "SELECT PK_ProfessorSumario, FK_MotivoSumarioNaoNumerado FROM P_ProfessorSumario WHERE FK_MotivoSumarioNaoNumerado IS NOT NULL AND PK_ProfessorSumario IN (" + string.Join(",", idsSumario.Distinct()) + ")").Rows)
                _motivos[Convert.ToInt32(r[0])] = Convert.ToInt32(r[1]);
        }

        public int? GetMotivo(int idSumario)
        {
            int ret;
            // An id without a recorded reason, or one not passed to the constructor, gives null
            // rather than 0.
            return _motivos.TryGetValue(idSumario, out ret) ? ret : (int?)null;
        }
    }
}
