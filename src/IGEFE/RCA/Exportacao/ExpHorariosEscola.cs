using System.Collections.Generic;
using galnevex.Integrations.IGEFE.RCA.Models;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao
{
    /// <summary>
    /// Gera o JSON_HorariosEscola para o IGEFE.
    /// Delega a recolha de dados a NasaScheduleExportService e faz o mapeamento
    /// para os modelos de saída do IGEFE.
    /// </summary>
    public class ExpHorariosEscola
    {
        /// <summary>
        /// idsPendentes is assigned by the schedule service and handed back unchanged. This method
        /// only maps the request and never inspects those entries.
        /// </summary>
        public JS_HorariosEscola Generate(
            int anoLetivo,
            string dtExt,
            string sw,
            string swVer,
            string uo,
            string anoLet,
            out Dictionary<int, string> idsPendentes)
        {
            var nasaService = new AGSE.Exportacao.NasaScheduleExportService();
            var request = nasaService.Generate(anoLetivo, out idsPendentes);

            return HorariosEscolaMapper.Map(request, dtExt, sw, swVer, uo, anoLet);
        }
    }
}
