/*
 * Holds the changes for one schedule: events to save, ids of removed events, and shared state and
 * teacher values that apply to all of its events.
 */
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Models
{
    public class GuardarManchaHorariaRequest
    {
        public string IdHorario { get; set; }
        public int AnoLetivo { get; set; }
        public int AppItem { get; set; }
        /// <summary>
        /// Both lists start empty, so a request without events or removals has empty lists rather
        /// than null ones.
        /// </summary>
        public List<ManchaHorariaEventoV2> Eventos { get; set; } = new List<ManchaHorariaEventoV2>();
        public List<int> EventosRemovidosIds { get; set; } = new List<int>();

			
        //Atetualização dos campos comuns dos eventos
        public string Estado { get; set; }
        /// <summary>
        /// The teacher dates are kept as strings. Parsing them is up to whatever consumes the
        /// request.
        /// </summary>
        public string DocenteDataAtribuicao { get; set; }
        public string DocenteDataInicio { get; set; }
        public string DocenteDataFim { get; set; }
        public string DocenteAtivo { get; set; }
        public string DocenteTipo { get; set; }
        public string DocenteSubIdMotivo { get; set; }

        

    }
}
