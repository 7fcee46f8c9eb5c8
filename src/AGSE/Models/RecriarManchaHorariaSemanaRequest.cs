/*
 * Asks for one week's schedule to be rebuilt from a date, optionally including slots without an
 * assigned teacher.
 */
using System;

namespace galnevex.Integrations.AGSE.Models
{
    public class RecriarManchaHorariaSemanaRequest
    {
        public DateTime Data { get; set; }
        public bool IncluirSemDocenteAtribuido { get; set; }
    }
}
