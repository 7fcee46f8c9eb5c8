/*
 * Counts from one timetable generation, stamped with its time: the total number of timetables and
 * how many changed, were new or were deleted.
 */
using System;

namespace galnevex.Integrations.AGSE.Models
{
    public class EstadoManchaHoraria
    {
        public DateTime DataGeracao { get; set; }
        public int TotalHorarios { get; set; }
        public int TotalAlterados { get; set; }
        public int TotalNovos { get; set; }
        public int TotalApagados { get; set; }
    }
}
