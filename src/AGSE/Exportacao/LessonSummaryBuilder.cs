/*
 * Turns one month of lesson summaries into the Lesson records sent to the export service. Build
 * loads the month's summary rows once. It then builds every lookup in bulk from the distinct ids
 * in those rows, so the per-row loop only reads lookups already in memory. In the loop, a row is
 * dropped when it has no subject code, its subject code is "--", no student has an IGeFE id, no
 * national lesson state comes back, or no schedule id resolves. Each row that is kept becomes one
 * Lesson with a single LessonRecord.
 */
using galnevex.Integrations.AGSE.Exportacao.Lookups;
using galnevex.Integrations.AGSE.Mappers;
using galnevex.MISI_SA.EXPORTACAO.AGSE.SWGIAF.Model;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE.Exportacao
{
    public class LessonSummaryBuilder
    {
        /// <summary>
        /// Cria lista de inputs do serviço de exportação a partir do mês de pesquisa e do ano lectivo
        /// </summary>
        /// <param name="referenceMonth">Mês a pedir para injectar</param>
        /// <param name="anoLetivo">Ano lectivo</param>
        /// <param name="nifUnidadeOrganica">NIF da Unidade Orgânica</param>
        /// <param name="alocadorIdHorario">Resolve o id de horário MISI</param>
        /// <param name="helperDistribuicao">Helper para obter os dados de distribuição</param>
        public List<Lesson> Build(
            DateTime referenceMonth, 
            int anoLetivo, 
            string nifUnidadeOrganica,
            HorarioBaseManagerService.AlocadorIdHorario alocadorIdHorario,
            InovarServices.GLOBAL_.MonitorizacaoSumarios.LookupDistribuicaoContainer helperDistribuicao
            )
        {
            // 1. Obter lessons e sumario do mês
            LessonSummaryDataLoader summaryDataLoader = new LessonSummaryDataLoader();

            // Every lookup below is keyed on values taken from these rows, so their contents set
            // the scope of all later queries.
            var lessonSumaryData = summaryDataLoader.GetSumarios(referenceMonth, anoLetivo);

            var estadoNacionalAulaMapper = new EstadoNacionalAulaMapper();

            // 2. Associar dados relacionados
            LessonDisciplinaLookup lessonLookupDisciplina = new LessonDisciplinaLookup();

            // Recruitment groups are preloaded only for the distinct subject and class ids that
            // appear in the month's rows.
            DisciplinaGrupoRecrutamentoLookup lookupGrupoRecrutamentoDisciplina =
                new DisciplinaGrupoRecrutamentoLookup(
                    lessonSumaryData.Select(x => x.Fk_Disciplina).Distinct(),
                    lessonSumaryData.Select(x => x.Pk_Turma).Distinct(),
                    anoLetivo
                    );

            // Only summaries flagged as unnumbered, or whose numbering was cancelled by
            // management, are passed in, so only those ids are preloaded here.
            var lookupHelperMotivoNaoNumerado =
                new InovarServices.GLOBAL_.MonitorizacaoSumarios.LookupMotivoNaoNumerado(
                    lessonSumaryData
                    .Where(x => x.SemNumeracao || x.NumeracaoCanceladaPelaGestao)
                    .Select(x => x.pk_professorsumario)
                    .Distinct()
                    .ToList()
                    );

            var professoresIds = lessonSumaryData
                .Select(x => x.Fk_Professor)
                .Distinct()
                .ToList();

            // The overtime lookup covers the earliest to the latest summary date. With no rows,
            // both ends fall on the first day of the reference month, so the range is a single
            // day.
            DateTime lookupHoraExtraStart = lessonSumaryData.Any() ? lessonSumaryData.Min(x => x.DataSumario.Date) : new DateTime(referenceMonth.Year, referenceMonth.Month, 1);
            DateTime lookupHoraExtraEnd = lessonSumaryData.Any() ? lessonSumaryData.Max(x => x.DataSumario.Date) : new DateTime(referenceMonth.Year, referenceMonth.Month, 1);

            var lookupHelperHorasExtra =
                new InovarServices.HorasExtras.LookupHorasExtra(
                    professoresIds,
                    lookupHoraExtraStart,
                    lookupHoraExtraEnd
                    );

            // The result maps school id to grouping data. It is read later with TryGetValue, so a
            // school missing from it gives an empty school code instead of an error.
            var lookupEscolasHorarioMISI = InovarServices.EnsinoBasico.UtilService.HashEscolaAgrupamento(
                lessonSumaryData.Select(x => x.FK_Escola).Distinct()
                );

            var lookupDocentes =
                InovarServices.EnsinoBasico.UtilService.DaIdentProfs(professoresIds);

            // App 2 rows are treated as the regular subsystem and App 1 rows as the professional
            // one. Rows with any other App value load no students.
            var idsSumarioRegular =
                lessonSumaryData
                .Where(x => x.App == 2)
                .Select(x => x.pk_professorsumario)
                .Distinct()
                .ToList();

            var idsSumarioProfissional =
                lessonSumaryData
                .Where(x => x.App == 1)
                .Select(x => x.pk_professorsumario)
                .Distinct()
                .ToList();

            var lookupAlunosPorSumario = 
                summaryDataLoader.GetAlunosPorSumario(
                    idsSumarioRegular,
                    idsSumarioProfissional
                    );

            // The key includes App because the same summary id can exist in both subsystems. For
            // example, summary 15 under App 2 gives the key "15#2".
            var lookupAlunosSumario = lookupAlunosPorSumario
                .ToLookup(x => $"{x.pk_professorsumario}#{x.App}");

            AlunoIgefeLookup lookupAluno = new AlunoIgefeLookup(
                lookupAlunosPorSumario
                  .Select(x => x.FK_Aluno).Distinct()
                );

            var datasSumarios = lessonSumaryData
                .Select(x => x.DataSumario.Date)
                .Distinct()
                .ToList();

            // The key is built from the enrollment line, the absence date as ddMMyyyy, the start
            // hour and App. The template built inside the loop must use the same format, or no
            // absence will ever match.
            var lookupFaltas = summaryDataLoader
                .GetFaltas(datasSumarios)
                .ToLookup(x => $"{x.fk_linhamatricula}#{x.datafalta.ToString("ddMMyyyy")}#{x.horainicio}#{x.App}");

            var isTemProfissional = InovarServices.SubSistema.TemProfissional(false);

            // Each (class, App) pair is mapped as App 2 to BECNEE and anything else to BE. This is
            // the same rule used for appItem inside the loop, so the later GetCodigoTurmaME calls
            // hit preloaded keys.
            var lookupCodigoTurmaMe = new CodigoTurmaMeLookup(lessonSumaryData.Select(
                    x => Tuple.Create(x.Pk_Turma, x.App == 2 ? AppItem.BECNEE : AppItem.BE)
                ).Distinct().ToList()
             );

            TurmaLocalCodeLookup lookupTurmaLocalCode = new TurmaLocalCodeLookup(anoLetivo, isTemProfissional);

            var lessons = new List<Lesson>();

            foreach (var row in lessonSumaryData)
            {
                // The subject is resolved from the curricular matrix, class and App. A missing
                // subject or an empty national code drops the row.
                var disciplina = lessonLookupDisciplina.GetDisciplina(row.MatrizCurricularId, row.Pk_Turma, row.App);

                if (disciplina == null || string.IsNullOrEmpty(disciplina.CodDisciplina))
                {
                    continue;
                }

                var disciplinaIdentMISI = disciplina.CodDisciplina;

                // A "--" code is skipped just like an empty code.
                if (disciplinaIdentMISI == "--")
                {
                    continue;
                }

                // 3. Mapear lesson 
                var alunosParaSumario = lookupAlunosSumario[$"{row.pk_professorsumario}#{row.App}"].ToList();

                var lessonDtStartTime = LessonMappingHelpers
                     .CombineDateAndTime(row.DataSumario, row.HoraInicio);

                // The duration is end minus start on the summary date, in whole minutes. For
                // example, 10:00 to 11:30 gives 90.
                var lessonDuration = (int)(LessonMappingHelpers.CombineDateAndTime(row.DataSumario, row.HoraTermo) - lessonDtStartTime).TotalMinutes;

                var studentAbsences = new List<LessonAttendance>();

                // Pairs are deduplicated so that repeated student rows from the lookup give only
                // one attendance entry per student and enrollment.
                foreach (var studentRecord in alunosParaSumario.Select(l => new { l.FK_Aluno, l.pk_linhamatricula }).Distinct())
                {
                    var studentId = lookupAluno.GetIgefe(studentRecord.FK_Aluno);

                    // Students without an IGeFE id are left out of the attendance list.
                    if(string.IsNullOrEmpty(studentId)) {

                        continue;
                    }

                    // Zero stands for "no absence record found" and counts as present below.
                    int absenceTypeId = 0;

                    var studentAbsencesSearchTemplate = $"{studentRecord.pk_linhamatricula}#{row.DataSumario.ToString("ddMMyyyy")}#{row.HoraInicio}#{row.App}";

                    // Only the first matching absence is used, in the order GetFaltas returns
                    // them.
                    List<StudentAbsenceRow> studentAbsencesOrderedByWeight = lookupFaltas[
                        studentAbsencesSearchTemplate
                    ].ToList();

                    if (studentAbsencesOrderedByWeight.Any())
                    {
                        absenceTypeId = studentAbsencesOrderedByWeight.First().fk_tipofalta;
                    }

                    // The student is present when the type is 0 or 6. Only type 4 gets the
                    // justification "14". Every other type leaves it null.
                    studentAbsences.Add(new LessonAttendance
                    {
                        StudentId = studentId,
                        Present = absenceTypeId == 0 || absenceTypeId == 6,
                        AbsenceType = LessonMappingHelpers.GetTipoFalta(absenceTypeId),
                        AbsenceJustification = absenceTypeId == 4 ? "14" : null
                    });
                }

                // A lesson with no exportable student is not exported at all.
                if (!studentAbsences.Any())
                {
                    continue;
                }

                var appItem = row.App == 2 ? AppItem.BECNEE : AppItem.BE;

                var docente = lookupDocentes[row.Fk_Professor];

                var nifDocente = InovarServices.EnsinoBasico.UtilService.CInteger(docente.NumeroContribuinte);

                // TpDocAula "2" on this result drives the temporary-teacher branch, the lesson
                // state and the schedule resolution below.
                var facultyMemberDistribuicao = DocenteAssignmentBuilder.Build(
                    helperDistribuicao,
                    appItem,
                    row.Fk_Professor,
                    row.DataSumario,
                    row.Pk_Turma,
                    row.Fk_Disciplina,
                    row.Fk_GrupoOpcaoDisciplinar,
                    row.Fk_TipoDisciplina,
                    row.Turno,
                    nifDocente,
                    docente.Nome,
                    lessonDuration
                );

                var motivoNaoNumerado = lookupHelperMotivoNaoNumerado.GetMotivo(row.pk_professorsumario);

                bool isHoraExtraAplicavel = lookupHelperHorasExtra
                    .GetHoraExtra(row.Fk_Professor, row.DataSumario, row.HoraInicio, appItem) != null;

                // The state depends on the unnumbered motive, whether the teacher is temporary
                // (TpDocAula "2") and whether overtime applies. An empty state drops the row.
                var nationalLessonState = estadoNacionalAulaMapper.GetEstadoAula(
                   motivoNaoNumerado,
                   facultyMemberDistribuicao.TpDocAula == "2",
                   isHoraExtraAplicavel
                );

                if (string.IsNullOrEmpty(nationalLessonState))
                {
                    continue;
                }

                var codigoEscola = lookupEscolasHorarioMISI.TryGetValue(row.FK_Escola, out var escolaAgrupamento) ? escolaAgrupamento.CodigoEscolaMISI : "";

                var grupoRecrutamento = lookupGrupoRecrutamentoDisciplina.GetGrupoRecrutamento(
                        row.Fk_Disciplina,
                        row.Pk_Turma,
                        appItem
                        );

                // A blank schedule id drops the row, even when all other data is present.
                var scheduleId = alocadorIdHorario.TryResolve(codigoEscola, grupoRecrutamento, row.Fk_Professor, facultyMemberDistribuicao.TpDocAula == "2", facultyMemberDistribuicao.MotivoSubDoc);

                if (string.IsNullOrWhiteSpace(scheduleId))
                {
                    continue;
                }

                var docenteExportado = facultyMemberDistribuicao;

                // When the teacher's NIF equals the school unit's NIF, no teacher is exported. The
                // faculty member lists then stay null and the LessonRecord's teacher fields are
                // null.
                if (nifDocente.ToString() == nifUnidadeOrganica)
                {
                    docenteExportado = null;
                }

                var localClassId = lookupTurmaLocalCode.BuildCodigoTurma(appItem, row.Pk_Turma, row.FK_Ano);
                var codigoTurmaMe = lookupCodigoTurmaMe.GetCodigoTurmaME(row.Pk_Turma, appItem);
                // The lesson id is built from the ME class code, subject, start and duration, so
                // it depends on the same values that are exported.
                var lessonId = LessonMappingHelpers.BuildLessonId(codigoTurmaMe, disciplinaIdentMISI, lessonDtStartTime, lessonDuration);
                // The regimen is "2" when an overtime entry was found and "1" otherwise.
                var remunerationRegimen = isHoraExtraAplicavel ? "2" : "1";

                Lesson lesson = new Lesson
                {
                    LessonId = lessonId,
                    SchoolId = codigoEscola,
                    ClassId = codigoTurmaMe,
                    LocalClassId = localClassId,
                    SubjectId = disciplinaIdentMISI,
                    StartDateTime = lessonDtStartTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                    SubjectParam = disciplina.ParametroDisciplinaMISI,
                    SubjectTraining = LessonMappingHelpers.GetFormacao(row.TipoDisciplinaSecundario),
                    LessonDuration = lessonDuration,
                    ScheduleId = scheduleId,
                    RemunerationRegimen = remunerationRegimen
                };

                // Teacher lists are filled only when both period dates exist. TpDocAula "2" goes
                // to LocalTemporaryFacultyMember with a replacement reason and an approver (0 when
                // the approver is absent). Any other type goes to AssignedFacultyMember. In both
                // cases the assignment date is the period start.
                if (docenteExportado != null && docenteExportado.PeriodoInicio.HasValue && docenteExportado.PeriodoFim.HasValue)
                {
                    if (docenteExportado.TpDocAula == "2")
                    {
                        lesson.LocalTemporaryFacultyMember = new List<LocalTemporaryFacultyMember>
                        {
                            new LocalTemporaryFacultyMember
                            {
                                FacultyMemberId = docenteExportado.NifDoc,
                                FacultyMemberName = docenteExportado.NomeDoc,
                                ReplacementReasonId = docenteExportado.MotivoSubDoc,
                                ApproverId = docenteExportado.NifAprDoc.HasValue ? docenteExportado.NifAprDoc.GetValueOrDefault() : 0,
                                AssignmentDate = docenteExportado.PeriodoInicio.Value.ToString("yyyy-MM-dd"),
                                StartDate = docenteExportado.PeriodoInicio.Value.ToString("yyyy-MM-dd"),
                                EndDate = docenteExportado.PeriodoFim.Value.ToString("yyyy-MM-dd"),
                            }
                        };
                    }
                    else
                    {
                        lesson.AssignedFacultyMember = new List<AssignedFacultyMember>
                        {
                            new AssignedFacultyMember
                            {
                                FacultyMemberId = docenteExportado.NifDoc,
                                FacultyMemberName = docenteExportado.NomeDoc,
                                AssignmentDate = docenteExportado.PeriodoInicio.Value.ToString("yyyy-MM-dd"),
                                StartDate = docenteExportado.PeriodoInicio.Value.ToString("yyyy-MM-dd"),
                                EndDate = docenteExportado.PeriodoFim.Value.ToString("yyyy-MM-dd"),
                            }
                        };
                    }
                }

                // At most one of the two lists is set, each with one entry, so the count is 0 or
                // 1. A count of 0 is stored as null.
                int facultyMembersCount =
                    (lesson.AssignedFacultyMember != null ? lesson.AssignedFacultyMember.Count : 0) +
                    (lesson.LocalTemporaryFacultyMember != null ? lesson.LocalTemporaryFacultyMember.Count : 0);

                lesson.FacultyMembersNumber = facultyMembersCount > 0 ? facultyMembersCount : (int?)null;

                // Each lesson has exactly one record. It carries the attendance list built above
                // and always has empty summary notes.
                lesson.LessonRecord =
                new List<LessonRecord>
                {
                        new LessonRecord
                        {
                            FacultyMemberId = docenteExportado == null ? (long?)null : docenteExportado.NifDoc,
                            FacultyMemberName = docenteExportado == null ? null : docenteExportado.NomeDoc,
                            FacultyMemberType = docenteExportado == null ? null : docenteExportado.TpDocAula,
                            SubjectId = disciplinaIdentMISI,
                            SubjectParam = disciplina.ParametroDisciplinaMISI,
                            SubjectTraining = LessonMappingHelpers.GetFormacao(row.TipoDisciplinaSecundario),
                            StartDateTime = lessonDtStartTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                            Duration = lessonDuration,
                            Summary = row.DescricaoSumario,
                            SummaryNotes = "",
                            NationalLessonState = nationalLessonState,
                            RemunerationRegimen = remunerationRegimen,
                            LessonAttendance = studentAbsences
                        }
                };

                lessons.Add(lesson);
            }

            return lessons;
        }
    }
}
