/*
 * Data row for one student absence: enrolment line, absence type, date, start and end times as
 * text, and the app it belongs to.
 */
using System;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class StudentAbsenceRow
    {
        public int fk_linhamatricula { get; set; }
        public int fk_tipofalta { get; set; }
        public DateTime datafalta { get; set; }
        public string horainicio { get; set; }
        public string HoraTermo { get; set; }
        public int App { get; set; }
    }
}
