/*
 * Builds the monthly lessons-per-school export payload from a lesson request. Map groups the
 * request's lessons by SchoolId and hands each one to MapLesson, which fills the lesson-level
 * fields and delegates to BuildPDoc, BuildPSum and BuildPAlns. All three read the lesson's
 * LessonRecord list, with a null list treated as empty. Dates are reformatted through
 * IgefeDateHelper, and NullIfEmpty turns its empty-string results into null for the teacher dates.
 * The header arguments are copied into the payload unchanged, and no state is kept between calls.
 */
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.IGEFE.RCA.Models;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao
{
    public static class AulasEscolaMapper
    {
        // ============================================================
        // TOPO — constrói o JSON_AULAS_ESCOLA a partir do NasaLessonRequest
        // ============================================================
        public static JS_AulasEscola Map(
            NasaLessonRequest request,
            string dtExt, string sw, string swVer, string uo,
            string anoLet, int mes)
        {
            // A null Lessons list gives an empty Escolas list rather than null. GroupBy keeps
            // schools in the order each SchoolId first appears and keeps lessons in input order
            // within a school.
            var escolas = (request.Lessons ?? new List<Lesson>())
                .GroupBy(l => l.SchoolId)
                .Select(g => new JS_AulasEscola.PEsc
                {
                    Esc = g.Key,
                    PAula = g.Select(MapLesson).ToList()
                })
                .ToList();

            return new JS_AulasEscola
            {
                DtExt = dtExt,
                Sw = sw,
                SwVer = swVer,
                Uo = uo,
                AnoLet = anoLet,
                Mes = mes,
                Escolas = escolas
            };
        }

        // ============================================================
        // NÍVEL AULA
        // ============================================================
        public static JS_AulasEscola.PAula MapLesson(Lesson lesson)
        {
            // DocAtrib looks only at whether either faculty list has entries, not at LessonRecord.
            // So a lesson can be marked "S" while BuildPDoc returns nothing because no record
            // carries a FacultyMemberId.
            bool hasFacultyMember =
                (lesson.AssignedFacultyMember != null && lesson.AssignedFacultyMember.Any()) ||
                (lesson.LocalTemporaryFacultyMember != null && lesson.LocalTemporaryFacultyMember.Any());

            // Only the first record sets EstAula; a lesson with no records falls back to the P01
            // code.
            var records = lesson.LessonRecord ?? new List<LessonRecord>();

            return new JS_AulasEscola.PAula
            {
                IdAula = lesson.LessonId,
                IdHorario = lesson.ScheduleId,
                EstAula = records.Any()
                    ? records.First().NationalLessonState
                    : NationalStateEnum.P01.Codigo,
                CodDscpl = lesson.SubjectId,
                ParamDscpl = lesson.SubjectParam,
                Formacao = lesson.SubjectTraining,
                DtAula = IgefeDateHelper.ToDdMmYyyyHhMm(lesson.StartDateTime),
                DurAula = lesson.LessonDuration,
                DocAtrib = hasFacultyMember ? "S" : "N",
                RegAula = lesson.RemunerationRegimen,
                PTrm = new List<JS_AulasEscola.PTrm>
                {
                    new JS_AulasEscola.PTrm
                    {
                        // Each lesson always gets exactly one PTrm, pairing the local class id
                        // with the ClassId.
                        TrmCod = lesson.LocalClassId,
                        TrmCodMe = lesson.ClassId
                    }
                },
                PDoc = BuildPDoc(lesson),
                PSum = BuildPSum(records),
                PAlns = BuildPAlns(records)
            };
        }

        // ============================================================
        // NÍVEL DOCENTE — merge de AssignedFacultyMember e
        // LocalTemporaryFacultyMember com acesso por LessonRecord.FacultyMemberId
        // ============================================================
        static List<JS_AulasEscola.PDoc> BuildPDoc(Lesson lesson)
        {
            // Null lists become empty so the lookups below never need null checks.
            var assigned = lesson.AssignedFacultyMember ?? new List<AssignedFacultyMember>();
            var temp = lesson.LocalTemporaryFacultyMember ?? new List<LocalTemporaryFacultyMember>();
            var records = lesson.LessonRecord ?? new List<LessonRecord>();

            var result = new List<JS_AulasEscola.PDoc>();
            // Iterar LessonRecord e cruzar com AssignedFacultyMember e
            // LocalTemporaryFacultyMember via FacultyMemberId; registos sem
            // docente são ignorados.
            foreach (var record in records)
            {
                // FacultyMemberId is nullable; records without it add no PDoc entry.
                if (record.FacultyMemberId == null) continue;

                // Looks the teacher up in both lists by the same id. Each date takes the assigned
                // entry's value first and falls back to the temporary entry's value when that is
                // null, even if an assigned entry was found.
                var afm = assigned.FirstOrDefault(x => x.FacultyMemberId == record.FacultyMemberId.Value);

                var ltfm = temp.FirstOrDefault(x => x.FacultyMemberId == record.FacultyMemberId.Value);

                // One PDoc is added per record with a teacher, so a teacher named in two records
                // appears twice. MinDoc uses the lesson's duration when the record has none.
                // Replacement reason and approver come only from the temporary list.
                result.Add(new JS_AulasEscola.PDoc
                {
                    NifDoc = record.FacultyMemberId.Value,
                    NomeDoc = record.FacultyMemberName,
                    MinDoc = record.Duration ?? lesson.LessonDuration,
                    TpDocAula = record.FacultyMemberType,
                    EstDocAula = record.NationalLessonState,
                    DtAtribDoc = NullIfEmpty(IgefeDateHelper.ToDdMmYyyy(afm?.AssignmentDate ?? ltfm?.AssignmentDate)),
                    DtIniDoc = NullIfEmpty(IgefeDateHelper.ToDdMmYyyy(afm?.StartDate ?? ltfm?.StartDate)),
                    DtFimDoc = NullIfEmpty(IgefeDateHelper.ToDdMmYyyy(afm?.EndDate ?? ltfm?.EndDate)),
                    MotivoSubDoc = ltfm?.ReplacementReasonId,
                    NifAprDoc = ltfm?.ApproverId
                });
            }
            return result;
        }

        /// <summary>
        /// Lets missing or unparseable dates go out as null instead of "".
        /// </summary>
        static string NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;

        // ============================================================
        // NÍVEL SUMÁRIO
        // ============================================================
        static List<JS_AulasEscola.PSum> BuildPSum(List<LessonRecord> records)
        {
            // Records with a null or empty Summary are skipped. Unlike the dates, missing notes
            // become "" rather than null.
            return records
                .Where(r => !string.IsNullOrEmpty(r.Summary))
                .Select(r => new JS_AulasEscola.PSum
                {
                    DescSum = r.Summary,
                    ObsSum = r.SummaryNotes ?? ""
                })
                .ToList();
        }

        // ============================================================
        // NÍVEL ALUNO
        // ============================================================
        static List<JS_AulasEscola.PAln> BuildPAlns(List<LessonRecord> records)
        {
            // Keyed by StudentId, so a later record overwrites an earlier one for the same
            // student. For example, a student marked present in record 1 and absent in record 2 is
            // exported as "N".
            var map = new Dictionary<string, LessonAttendance>();
            foreach (var record in records)
            {
                if (record.LessonAttendance == null) continue;
                foreach (var t in record.LessonAttendance)
                    map[t.StudentId] = t;
            }

            return map.Values.Select(a => new JS_AulasEscola.PAln
            {
                CodAlMe = a.StudentId,
                AluPres = a.Present ? "S" : "N",
                TpFalta = a.AbsenceType,
                JustFalta = a.AbsenceJustification
            }).ToList();
        }
    }
}
