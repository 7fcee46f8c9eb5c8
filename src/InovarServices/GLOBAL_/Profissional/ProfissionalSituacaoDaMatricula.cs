using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_.Profissional
{
    public partial class ProfissionalSituacaoDaMatricula
    {
        /// <summary>The id of the professional enrolment situation of that abbreviation (D_SituacaoMatricula), or 0.</summary>
        public int GetFKSituacaoMatricula(string abreviatura)
        {
            return SQL.Q(BdItem.Profissional, "SELECT PK_SituacaoMatricula FROM D_SituacaoMatricula WHERE Abreviatura = @a",
                SQL.Parameter("a", abreviatura)).FirstCell(0);
        }
    }
}
