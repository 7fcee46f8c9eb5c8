/*
 * Builds the school lessons export for one period: NasaLessonExportService gathers the data, then
 * AulasEscolaMapper shapes it into JS_AulasEscola with the header values and the period's month.
 */
using galnevex.Integrations.IGEFE.RCA.Models;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao
{
    public class ExpAulasEscola
    {
        public JS_AulasEscola Generate(
            AGSE.Exportacao.PeriodoAulas periodo,
            int anoLetivo,
            string nifUnidadeOrganica,
            string dtExt,
            string sw,
            string swVer,
            string uo,
            string anoLet)
        {
            var nasaService = new AGSE.Exportacao.NasaLessonExportService();
            // The last two arguments are fixed at false and null for every call.
            var request = nasaService.Generate(periodo, anoLetivo, nifUnidadeOrganica, false, null);

            return AulasEscolaMapper.Map(request, dtExt, sw, swVer, uo, anoLet, periodo.Mes);
        }
    }
}
