/*
 * Converts the schedule export request into the JS_HorariosEscola tree, walking school, then
 * schedule, then week day, then event, then class, with one mapping method per level. Each missing
 * list is replaced by an empty one, so the JSON carries empty arrays rather than nulls and no
 * level throws on a null collection. Flags are written as "S" or "N". Absent optional data becomes
 * an empty string, or a null that the model may leave out.
 */
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.IGEFE.RCA.Models;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao
{
    public static class HorariosEscolaMapper
    {
        /// <summary>
        /// The header strings are copied as given, and only the school list comes from the request.
        /// A request with no SchoolSchedules yields an empty p_esc.
        /// </summary>
        public static JS_HorariosEscola Map(
            AGSE.Exportacao.NasaScheduleRequest request,
            string dtExt,
            string sw,
            string swVer,
            string uo,
            string anoLet)
        {
            var escolas = (request.SchoolSchedules ?? new List<AGSE.Exportacao.SchoolSchedule>())
                .Select(escola => new JS_HorariosEscola.PEsc
                {
                    Esc = escola.SchoolId,
                    PHor = (escola.Schedules ?? new List<AGSE.Exportacao.Schedule>())
                               .Select(MapSchedule).ToList()
                })
                .ToList();

            return new JS_HorariosEscola
            {
                DtExt = dtExt,
                Sw = sw,
                SwVer = swVer,
                Uo = uo,
                AnoLet = anoLet,
                Escolas = escolas
            };
        }

        public static JS_HorariosEscola.PHor MapSchedule(AGSE.Exportacao.Schedule schedule)
        {
            // Every teacher field below depends on this one reference. When it is null, doc_atrib
            // and ativo_doc are "N" and tp_doc_hor and motivo_sub are "". nif_doc and nome_doc are
            // then null, so they are dropped from the JSON.
            var doc = schedule.FacultyMember;
            return new JS_HorariosEscola.PHor
            {
                IdHorario = schedule.ScheduleId,
                GrpRec = schedule.RecruitmentGroup,
                EstHor = schedule.State,
                DocAtrib = doc != null ? "S" : "N",
                NifDoc = doc?.FacultyMemberId,
                NomeDoc = doc?.FacultyMemberName,
                AtivoDoc = doc != null ? "S" : "N",
                DtAtrib = IgefeDateHelper.ToDdMmYyyy(doc?.AssignmentDate),
                DtIniHor = IgefeDateHelper.ToDdMmYyyy(doc?.StartDate),
                DtFimHor = IgefeDateHelper.ToDdMmYyyy(doc?.EndDate),
                TpDocHor = doc != null ? doc.FacultyMemberType : "",
                MotivoSub = doc?.ReplacementReasonId != null ? doc.ReplacementReasonId : "",
                PDia = (schedule.Week ?? new List<AGSE.Exportacao.WeekDay>()).Select(MapWeekDay).ToList()
            };
        }

        private static JS_HorariosEscola.PDia MapWeekDay(AGSE.Exportacao.WeekDay dia)
        {
            return new JS_HorariosEscola.PDia
            {
                CodDia = dia.DayId,
                PEvento = (dia.Events ?? new List<AGSE.Exportacao.ScheduleEvent>()).Select(MapEvent).ToList()
            };
        }

        private static JS_HorariosEscola.PEvento MapEvent(AGSE.Exportacao.ScheduleEvent evento)
        {
            // Without an overtime regimen, the two flags, the approval date and the approver name
            // become "", while nif_apr is null. That property has no Ignore setting, so it is
            // written as null. With a regimen where, for example, InitialSchedule is true and
            // OvertimeFirstHour is false, hor_ext_ini is "S" and hor_ext_prm is "N".
            var overtime = evento.OvertimeRegimenType;
            return new JS_HorariosEscola.PEvento
            {
                TpEvento = evento.EventType,
                HorIni = evento.StartTime,
                HorFim = evento.EndTime,
                Local = evento.Location,
                RegEvento = evento.EventRegimen,
                HorExtIni = overtime != null ? (overtime.InitialSchedule ? "S" : "N") : "",
                HorExtPrm = overtime != null ? (overtime.OvertimeFirstHour ? "S" : "N") : "",
                DtApr     = overtime != null ? IgefeDateHelper.ToDdMmYyyy(overtime.ApprovalDate) : "",
                NifApr    = overtime?.ApproverId,
                NomeApr   = overtime != null ? overtime.ApproverName : "",
                CodDscpl  = evento.SubjectId,
                DtIniAtrbEv = IgefeDateHelper.ToDdMmYyyy(evento.StartDate),
                DtFimAtrbEv = IgefeDateHelper.ToDdMmYyyy(evento.EndDate),
                PTrm = (evento.ClassId ?? new List<string>())
                               .Select(c => new JS_HorariosEscola.PTrm { TrmCodMe = c }).ToList()
            };
        }
    }
}
