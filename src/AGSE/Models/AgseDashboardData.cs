/*
 * Dashboard data made of three headline totals and two chart series, each a list of GraficoItem
 * name/value pairs: filled timetables versus needs, and needs per group.
 */
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Models
{
    public class AgseDashboardData
    {
        public int TotalHorariosExportados { get; set; }
        public int TotalHorariosPreenchidos { get; set; }
        public int TotalNecessidades { get; set; }

        public List<GraficoItem> PreenchidosVsNecessidades { get; set; }
        public List<GraficoItem> NecessidadesPorGrupo { get; set; }
    }

    public class GraficoItem
    {
        public string Nome { get; set; }
        public int Valor { get; set; }
    }
}
