/*
 * Groups the option lists a schedule editor needs, such as event types, regimes, states, teacher
 * types, reasons and yes/no. Each is a list of named string items that stays null until it is
 * assigned.
 */
using galnevex.Services.Models;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Models
{
    public class ManchaHorariaListasAuxiliares
    {
        public List<NamedItem<string>> TiposEvento { get; set; }
        public List<NamedItem<string>> Regimes { get; set; }
        public List<NamedItem<string>> Estados { get; set; }
        public List<NamedItem<string>> TiposDocente { get; set; }
        public List<NamedItem<string>> Motivos { get; set; }
        public List<NamedItem<string>> SimNao { get; set; }

    }
}
