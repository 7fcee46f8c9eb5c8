/*
 * Holds a class's semester periods and tests whether they form a usable organisation.
 */
using System.Collections.Generic;
using System.Linq;
using InovarDal.IdentOrmModel;

namespace InovarDal.DataStructRegular
{
    /// <summary>A class's semester organisation, kept in its DadosExtra.</summary>
    public partial class ConfigTurmaAvaliacaoSemestres
    {
        public List<OrganizacaoPeriodo> Periodos { get; set; } = new List<OrganizacaoPeriodo>();

        public bool IsOrganizacaoValida()
        {
            // Valid only with at least one non-intercalar period; null, empty or all-intercalar
            // lists fail.
            return Periodos != null && Periodos.Any(p => !p.Intercalar);
        }
    }
}
