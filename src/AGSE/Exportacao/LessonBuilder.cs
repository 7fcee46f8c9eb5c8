/*
 * Turns the lessons returned by AulasService for a period into Lesson export records. Build
 * fetches the lessons once and feeds two paths: taught lessons are mapped from their written
 * summaries (Sumarios, then Dadas), and untaught lessons from missing-lesson events
 * (EventosNaoDados, then NaoDadas). Each path first loads its lookups in bulk for all items, then
 * loops item by item, resolving the discipline code, the class codes, a schedule id through
 * alocadorIdHorario, and the teachers. Any lesson for which one of these comes back empty is
 * silently skipped. Presencas, AgruparPorHorario and ChaveAtribuicao are shared helpers; the class
 * keeps no fields, so every call works only on its own locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.AGSE.Exportacao.Lookups;
using galnevex.Integrations.AGSE.Mappers;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_.Aulas;
using InovarServices.GLOBAL_.MonitorizacaoSumarios;
using InovarServices.HorasExtras;
using static InovarServices.GLOBAL_.Aulas.AulasService;

namespace galnevex.Integrations.AGSE.Exportacao
{
    public class LessonBuilder
    {
        /// <summary>
        /// Lessons are fetched up to periodo.FimIntervalo, but Sumarios then keeps only summaries
        /// dated between periodo.Inicio and periodo.Fim. Missing events are taken from the same
        /// fetched list with no further date filter here. The same allocator and distribution
        /// container are passed to both paths.
        /// </summary>
        public List<Lesson> Build(PeriodoAulas periodo, int anoLetivo, string nifUnidadeOrganica, HorarioBaseManagerService.AlocadorIdHorario alocadorIdHorario, LookupDistribuicaoContainer helperDistribuicao)
        {
            var aulas = AulasService.GetAulas(periodo.Inicio, periodo.FimIntervalo, anoLetivo, periodo.Hoje, nifUnidadeOrganica);

            var resultado = new List<Lesson>();
            // The result lists every taught lesson first, followed by every untaught lesson;
            // neither path removes entries produced by the other.
            resultado.AddRange(Dadas(Sumarios(aulas, periodo), periodo, anoLetivo, nifUnidadeOrganica, alocadorIdHorario, helperDistribuicao));
            resultado.AddRange(NaoDadas(EventosNaoDados(aulas), periodo, anoLetivo, nifUnidadeOrganica, alocadorIdHorario, helperDistribuicao));

            return resultado;
        }

        /// <summary>
        /// Flattens the summaries of all lessons and keeps exportable ones whose date, ignoring
        /// time of day, falls inclusively within Inicio..Fim. Summaries are deduplicated on id plus
        /// app, so id 10 under the regular app and id 10 under the professional app are both kept,
        /// while a repeat of the same pair keeps only its first occurrence. Any app other than
        /// Regular is stored as Profissional. The result is ordered with regular rows first, then
        /// by summary id.
        /// </summary>
        internal static List<LessonSummaryHeaderRow> Sumarios(IEnumerable<Aula> aulas, PeriodoAulas periodo)
        {
            return aulas
                .SelectMany(a => a.Sumarios)
                .Where(s => s.Exportavel && s.DataSumario.Date >= periodo.Inicio && s.DataSumario.Date <= periodo.Fim)
                .GroupBy(s => s.Id + "#" + (int)s.App)
                .Select(g => g.First())
                .Select(s => new LessonSummaryHeaderRow
                {
                    FK_Escola = s.EscolaId,
                    MatrizCurricularId = s.MatrizCurricularId,
                    Fk_TipoDisciplina = s.TipoDisciplinaId,
                    TipoDisciplinaSecundario = s.TipoDisciplinaSecundario,
                    pk_professorsumario = s.Id,
                    DataSumario = s.DataSumario,
                    HoraInicio = s.HoraInicio,
                    HoraTermo = s.HoraTermo,
                    DescricaoSumario = s.Descricao,
                    App = s.App == AppItem.Regular ? (int)AppItem.Regular : (int)AppItem.Profissional,
                    Pk_Turma = s.TurmaId,
                    FK_Ano = s.AnoId,
                    Fk_Professor = s.ProfessorId,
                    Fk_Disciplina = s.DisciplinaId,
                    Fk_GrupoOpcaoDisciplinar = s.GrupoOpcaoId,
                    Turno = s.Turno,
                    SemNumeracao = s.SemNumeracao,
                    NumeracaoCanceladaPelaGestao = s.NumeracaoCanceladaPelaGestao,
                    FK_ProfessorQueFoiSubstituido = s.ProfessorQueFoiSubstituidoId,
                    FK_OfertaTurnoDiscSubstituida = s.OfertaTurnoDiscSubstituidaId,
                    FK_OfertaTurno = s.OfertaTurnoId,
                    DataEscrita = s.DataEscrita
                })
                .OrderBy(x => x.App == (int)AppItem.Regular ? 0 : 1)
                .ThenBy(x => x.pk_professorsumario)
                .ToList();
        }

        /// <summary>
        /// Keeps the missing-lesson events that AulasService.EventosEmFalta reports for these
        /// lessons, dropping those whose state is Dado; Indefinido and any other states pass
        /// through.
        /// </summary>
        internal static List<EventoEmFalta> EventosNaoDados(IEnumerable<Aula> aulas)
        {
            return AulasService.EventosEmFalta(aulas)
                .FindAll(x => !x.Estado.Equals(EstadoEventoEmFalta.Dado));
        }

        /// <summary>
        /// Maps summaries to taught lessons, or to vacancy lessons when the summary's teacher NIF
        /// counts as a vacancy. Every lookup is built once from the full summary list before the
        /// loop, so the loop itself only reads from dictionaries and lookups.
        /// </summary>
        internal static List<Lesson> Dadas(List<LessonSummaryHeaderRow> sumarios, PeriodoAulas periodo, int anoLetivo, string nifUnidadeOrganica, HorarioBaseManagerService.AlocadorIdHorario alocadorIdHorario, LookupDistribuicaoContainer helperDistribuicao)
        {
            // Besides skipping empty work, this return keeps datas.Min() and datas.Max() further
            // down from throwing on an empty sequence.
            if (periodo.Vazio || !sumarios.Any()) return new List<Lesson>();

            var loader = new LessonSummaryDataLoader();
            var estadoAulaMapper = new EstadoNacionalAulaMapper();
            var lookDisciplina = new LessonDisciplinaLookup();

            // Recruitment groups are preloaded for every distinct discipline and every distinct
            // class/app pair; an empty group later stops both the vacancy path and the taught
            // path.
            var lookGrupoRecrutamento = new DisciplinaGrupoRecrutamentoLookup(
                idsDisciplina: sumarios.Select(x => x.Fk_Disciplina).Distinct(),
                idsTurmaPorApp: sumarios
                    .Select(x => Tuple.Create(x.Pk_Turma, x.App == (int)AppItem.Regular ? AppItem.Regular : AppItem.Profissional))
                    .Distinct(),
                anoLetivo: anoLetivo);

            // Only summaries without numbering, or whose numbering was cancelled by management,
            // need a non-numbering reason, so only their ids are preloaded.
            var lookMotivoNaoNumerado = new InovarServices.GLOBAL_.MonitorizacaoSumarios.LookupMotivoNaoNumerado(
                sumarios
                    .Where(x => x.SemNumeracao || x.NumeracaoCanceladaPelaGestao)
                    .Select(x => x.pk_professorsumario).Distinct().ToList());

            var idsProfessoresSumarios = sumarios.Select(x => x.Fk_Professor).Distinct().ToList();

            var datas = sumarios.Select(x => x.DataSumario.Date);

            // Overtime is loaded for all summary teachers across the full span from the earliest
            // to the latest summary date, so a single query serves every summary.
            var lookHoraExtra = new LookupHorasExtra(idsProfessoresSumarios, datas.Min(), datas.Max());

            // Keyed by summary id and app, the same pair that Sumarios deduplicates on;
            // ToDictionary would throw on a repeated key. The other arguments identify the
            // summary's slot (teacher, date, class, discipline, option group, discipline type and
            // shift) plus the substituted teacher and the substituted offer.
            var atribuicoes = sumarios
                .ToDictionary(x => $"{x.pk_professorsumario}#{x.App}",
                    x => helperDistribuicao.GetAtribuicaoAula(
                        app: x.App == (int)AppItem.Regular ? AppItem.Regular : AppItem.Profissional,
                        idProfessor: x.Fk_Professor,
                        dataSumario: x.DataSumario,
                        idTurma: x.Pk_Turma, idDisciplina: x.Fk_Disciplina, idGrupoOpcao: x.Fk_GrupoOpcaoDisciplinar,
                        idTipoDisciplina: x.Fk_TipoDisciplina, turno: x.Turno,
                        professorQueFoiSubstituidoFK_Professor: x.FK_ProfessorQueFoiSubstituido,
                        partilhaSubstituidaOuOptProfessorQueFoiSubstituido: x.FK_OfertaTurnoDiscSubstituida
                    ));

            // Gathers the summary teacher, the planned teacher and any titular teacher of every
            // assignment, drops ids of zero or below and duplicates, and resolves them all in one
            // DaIdentProfs call.
            var idsProfessores = sumarios
                .Select(x => x.Fk_Professor)
                .Concat(atribuicoes.Values.Select(a => a.Planeado.IdProfessor))
                .Concat(atribuicoes.Values
                    .Where(a => a.Titular != null)
                    .Select(a => a.Titular.IdProfessor))
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            var professores = UtilService.DaIdentProfs(idsProfessores);

            var idsEscola = sumarios.Select(x => x.FK_Escola).Distinct();
            // Maps each school id to a record whose CodigoEscolaMISI becomes SchoolId; schools
            // missing from it produce an empty SchoolId.
            var hashEscolas = UtilService.HashEscolaAgrupamento(idsEscola.ToList());

            var nifAprovadorSubstituicao = UtilService.DaNifAprovadorSubstituicoes();

            // Shift offer ids are split by app so the loader can fetch the students of regular and
            // professional shifts separately.
            var idsTurnoRegular = sumarios.Where(x => x.App == (int)AppItem.Regular).Select(x => x.FK_OfertaTurno).Distinct().ToList();
            var idsTurnoProfissional = sumarios.Where(x => x.App == (int)AppItem.Profissional).Select(x => x.FK_OfertaTurno).Distinct().ToList();

            var alunosPorTurno = loader.GetAlunosPorTurno(periodo, idsTurnoRegular, idsTurnoProfissional);
            // Keyed as "offer#app"; the vacancy check and the attendance step build the same key
            // to find a shift's students. An unknown key yields an empty sequence rather than an
            // error.
            var lookAlunos = alunosPorTurno.ToLookup(x => $"{x.FK_OfertaTurno}#{x.App}");

            var lookIgefe = new AlunoIgefeLookup(alunosPorTurno.Select(x => x.FK_Aluno).Distinct());

            var datasSumarios = sumarios.Select(x => x.DataSumario.Date).Distinct().ToList();
            var faltas = loader.GetFaltas(datasSumarios);
            // Absences are keyed as enrolment line, date in FaltaLookupDateKeyFormat, start time
            // and app, joined by "#". The per-summary suffix built further down starts with "#",
            // so prefixing an enrolment line id rebuilds exactly this key.
            var lookFaltas = faltas.ToLookup(x => $"{x.fk_linhamatricula}#{x.datafalta.ToString(LessonMappingHelpers.FaltaLookupDateKeyFormat)}#{x.horainicio}#{x.App}");

            var temProfissional = InovarServices.SubSistema.TemProfissional(false);
            var lookMe = new CodigoTurmaMeLookup(
                sumarios.Select(x => Tuple.Create(x.Pk_Turma, x.App == (int)AppItem.Regular ? AppItem.Regular : AppItem.Profissional)).Distinct().ToList());
            var lookLocal = new TurmaLocalCodeLookup(anoLetivo, temProfissional);

            var lessons = new List<Lesson>();

            // Only summaries dated strictly before today are exported; a summary written for today
            // or for a later day produces no lesson even when it falls inside the period.
            foreach (var sumario in sumarios.Where(x => x.DataSumario.Date < periodo.Hoje))
            {
                var disciplinaInfo = lookDisciplina.GetDisciplina(sumario.MatrizCurricularId, sumario.Pk_Turma, sumario.App);
                // Lessons with no discipline, an empty discipline code, or the code used for
                // disciplines taught by modules are skipped.
                if (disciplinaInfo == null || string.IsNullOrEmpty(disciplinaInfo.CodDisciplina) || disciplinaInfo.CodDisciplina == DisciplinaCodeLookup.CodDisciplinaPorModulos)
                    continue;
                var codDisciplina = disciplinaInfo.CodDisciplina;
                var startDateTime = LessonMappingHelpers.CombineDateAndTime(sumario.DataSumario, sumario.HoraInicio);
                // Duration is the whole minutes between start and end on the summary date; 08:30
                // to 10:00 gives 90, and any fractional minute is dropped by the int cast.
                var duracao = (int)(LessonMappingHelpers.CombineDateAndTime(sumario.DataSumario, sumario.HoraTermo) - startDateTime).TotalMinutes;

                // A teacher missing from the identity lookup leaves nif null, and the NifDocente
                // checks then decide which branch, if any, applies.
                var nif = professores.ContainsKey(sumario.Fk_Professor)
                    ? professores[sumario.Fk_Professor].NumeroContribuinte : null;

                // A vacancy NIF leads to a lesson with no teacher placed; a valid teacher NIF
                // leads to the taught path; a NIF passing neither check produces nothing.
                if (NifDocente.Vaga(nif, nifUnidadeOrganica))
                {
                    // A vacancy lesson is emitted only when its shift has at least one student.
                    if (lookAlunos[$"{sumario.FK_OfertaTurno}#{sumario.App}"].Any())
                    {
                        var app = sumario.App == (int)AppItem.Regular ? AppItem.Regular : AppItem.Profissional;

                        var codTurma = lookMe.GetCodigoTurmaME(sumario.Pk_Turma, app);
                        // The schedule id is resolved only when the discipline has a recruitment
                        // group; otherwise it stays null and the check below skips the lesson.
                        var idHorario = string.IsNullOrEmpty(lookGrupoRecrutamento.GetGrupoRecrutamento(sumario.Fk_Disciplina, sumario.Pk_Turma, app)) ? null : alocadorIdHorario.TryResolveSemDocente(sumario.Fk_Professor, sumario.App, sumario.Pk_Turma, sumario.Fk_Disciplina, sumario.Turno);

                        if (!string.IsNullOrWhiteSpace(codTurma) && !string.IsNullOrWhiteSpace(idHorario))
                        {
                            // A vacancy lesson carries no faculty members or attendance, always
                            // uses remuneration regime "1", and sets SemDocenteColocado; its
                            // single record takes its state from the mapper for a past lesson with
                            // no teacher placed and no teacher absence.
                            lessons.Add(new Lesson
                            {
                                LessonId = LessonMappingHelpers.BuildLessonId(codTurma, codDisciplina, startDateTime, duracao),
                                SchoolId = hashEscolas.TryGetValue(sumario.FK_Escola, out var escola) ?
                                           escola.CodigoEscolaMISI : "",
                                ClassId = codTurma,
                                LocalClassId = lookLocal.BuildCodigoTurma(app, sumario.Pk_Turma, sumario.FK_Ano),
                                SubjectId = codDisciplina,
                                StartDateTime = startDateTime.ToString(LessonMappingHelpers.ApiDateTimeFormat),
                                SubjectParam = disciplinaInfo.ParametroDisciplinaMISI,
                                SubjectTraining = LessonMappingHelpers.GetFormacao(sumario.TipoDisciplinaSecundario),
                                LessonDuration = duracao,
                                ScheduleId = idHorario,
                                RemunerationRegimen = "1",
                                SemDocenteColocado = true,
                                LessonRecord = new List<LessonRecord> {
                                    new LessonRecord {
                                        SubjectId = codDisciplina,
                                        SubjectParam = disciplinaInfo.ParametroDisciplinaMISI,
                                        SubjectTraining = LessonMappingHelpers.GetFormacao(sumario.TipoDisciplinaSecundario),

                                        StartDateTime = startDateTime.ToString(LessonMappingHelpers.ApiDateTimeFormat),
                                        NationalLessonState = estadoAulaMapper.GetEstadoAula(aulaFutura: false, semDocenteColocado: true, faltaRegistadaDocente: false),
                                        RemunerationRegimen = "1",
                                    }
                                }
                            });
                        }
                    }
                }
                else if (NifDocente.Docente(nif, nifUnidadeOrganica))
                {
                    // Suffix of the absence key; prefixing an enrolment line id completes the key
                    // used by lookFaltas.
                    var chaveFalta = $"#{sumario.DataSumario.ToString(LessonMappingHelpers.FaltaLookupDateKeyFormat)}#{sumario.HoraInicio}#{sumario.App}";

                    // Builds attendance for the shift's students on the summary date; the first
                    // function maps a student to an IGEFE id, the second returns the absence type
                    // for an enrolment line, which is 0 when none is recorded.
                    var presencas = Presencas(lookAlunos[$"{sumario.FK_OfertaTurno}#{sumario.App}"], sumario.DataSumario,
                         l => lookIgefe.GetIgefe(l),
                         linha => lookFaltas[$"{linha}{chaveFalta}"].Select(f => f.fk_tipofalta).FirstOrDefault());

                    // A taught lesson is exported only if at least one student has an attendance
                    // row.
                    if (presencas.Any())
                    {
                        var app = sumario.App == (int)AppItem.Regular ? AppItem.Regular : AppItem.Profissional;

                        // The key always exists, because atribuicoes was built from this same
                        // summary list.
                        var atribuicoesAula = atribuicoes[$"{sumario.pk_professorsumario}#{sumario.App}"];

                        var idMotivoNumeracao = lookMotivoNaoNumerado.GetMotivo(sumario.pk_professorsumario);

                        var temHoraExtra = lookHoraExtra.GetHoraExtra(sumario.Fk_Professor, sumario.DataSumario, sumario.HoraInicio, app) != null;
                        // The state comes from the non-numbering reason, whether the assignment's
                        // TipoLecionou is "2", and whether the teacher has overtime at that slot;
                        // an empty state drops the lesson.
                        var estado = estadoAulaMapper.GetEstadoAula(idMotivoNumeracao, atribuicoesAula.TipoLecionou == "2", temHoraExtra);

                        if (!string.IsNullOrEmpty(estado))
                        {
                            var codEscola = hashEscolas.TryGetValue(sumario.FK_Escola, out var escola) ?
                                          escola.CodigoEscolaMISI : "";
                            var grupoRecrutamento = lookGrupoRecrutamento.GetGrupoRecrutamento(
                                sumario.Fk_Disciplina,
                                sumario.Pk_Turma,
                                app);

                            if (!string.IsNullOrEmpty(grupoRecrutamento))
                            {
                                // The schedule follows the planned teacher of the assignment, not
                                // the summary author, and that teacher's NIF must pass the teacher
                                // check or the lesson is dropped.
                                var nifHorario = professores.ContainsKey(atribuicoesAula.Planeado.IdProfessor) ?
                                                professores[atribuicoesAula.Planeado.IdProfessor].NumeroContribuinte : null;
                                if (NifDocente.Docente(nifHorario, nifUnidadeOrganica))
                                {
                                    // The titular argument comes from
                                    // DocenteAssignmentBuilder.TitularDoHorario, which receives a
                                    // callback that looks up a teacher's offer in the distribution
                                    // container for this app; a blank result drops the lesson.
                                    var idHorario = alocadorIdHorario.TryResolveAula(
                                        idEscola: codEscola,
                                        grupoRecrutamento: grupoRecrutamento,
                                        fkProfessor: atribuicoesAula.Planeado.IdProfessor,
                                        substituicao: atribuicoesAula.Planeado.IsSubstituicao,
                                        motivoSubstituicao: atribuicoesAula.Planeado.Motivo,
                                        fkTitular: DocenteAssignmentBuilder.TitularDoHorario(atribuicoesAula, id => helperDistribuicao.GetOfertaProfessorPorId(app, id)),
                                        appItem: sumario.App,
                                        idTurma: sumario.Pk_Turma,
                                        idDisciplina: sumario.Fk_Disciplina,
                                        dia: sumario.DataSumario,
                                        horaInicio: sumario.HoraInicio);

                                    if (!string.IsNullOrWhiteSpace(idHorario))
                                    {
                                        // Splits the assignment into an assigned member, a
                                        // temporary member, and the NIF, name and type of the
                                        // teacher who taught, resolved against the preloaded
                                        // identities.
                                        var docentes = DocenteAssignmentBuilder.BuildAula(atribuicoesAula, professores, nifUnidadeOrganica, nifAprovadorSubstituicao);
                                        var localClassCode = lookLocal.BuildCodigoTurma(app, sumario.Pk_Turma, sumario.FK_Ano);
                                        var codigoTurmaME = lookMe.GetCodigoTurmaME(sumario.Pk_Turma, app);
                                        // The Ministry class code forms part of LessonId, so a
                                        // lesson without one cannot be exported.
                                        if (!string.IsNullOrWhiteSpace(codigoTurmaME))
                                        {
                                            var lessonId = LessonMappingHelpers.BuildLessonId(codigoTurmaME, codDisciplina, startDateTime, duracao);
                                            // Overtime marks the lesson as regime "2", otherwise
                                            // "1"; the same value goes to both the lesson and its
                                            // record.
                                            var remuneracao = temHoraExtra
                                                ? "2"
                                                : "1";

                                            var linha = new Lesson
                                            {
                                                LessonId = lessonId,
                                                SchoolId = codEscola,
                                                ClassId = codigoTurmaME,
                                                LocalClassId = localClassCode,
                                                SubjectId = codDisciplina,
                                                StartDateTime = startDateTime.ToString(LessonMappingHelpers.ApiDateTimeFormat),
                                                SubjectParam = disciplinaInfo.ParametroDisciplinaMISI,
                                                SubjectTraining = LessonMappingHelpers.GetFormacao(sumario.TipoDisciplinaSecundario),
                                                LessonDuration = duracao,
                                                ScheduleId = idHorario,
                                                RemunerationRegimen = remuneracao,
                                                EscritoForaDoPrazo = periodo.ForaDoPrazo(sumario.DataEscrita, sumario.DataSumario),
                                            };

                                            // Each faculty list is created only when that member
                                            // exists, so a missing member leaves the list null
                                            // rather than empty.
                                            if (docentes.Atribuido != null)
                                                linha.AssignedFacultyMember = new List<AssignedFacultyMember> { docentes.Atribuido };

                                            if (docentes.Temporario != null)
                                                linha.LocalTemporaryFacultyMember = new List<LocalTemporaryFacultyMember> { docentes.Temporario };

                                            // With neither member present the count is 0 and
                                            // FacultyMembersNumber stays null instead of 0.
                                            var nDocentes = (linha.AssignedFacultyMember?.Count ?? 0)
                                                          + (linha.LocalTemporaryFacultyMember?.Count ?? 0);
                                            linha.FacultyMembersNumber = nDocentes > 0 ? (int?)nDocentes : null;

                                            linha.LessonRecord = new List<LessonRecord>
                                            {
                                                new LessonRecord
                                                {
                                                    FacultyMemberId                 = docentes.NifLecionou,
                                                    FacultyMemberName               = docentes.NomeLecionou,
                                                    FacultyMemberType               = docentes.TipoLecionou,
                                                    SubjectId                       = codDisciplina,
                                                    SubjectParam                    = disciplinaInfo.ParametroDisciplinaMISI,
                                                    SubjectTraining                 = LessonMappingHelpers.GetFormacao(sumario.TipoDisciplinaSecundario),
                                                    StartDateTime                   = startDateTime.ToString(LessonMappingHelpers.ApiDateTimeFormat),
                                                    Duration                        = duracao,
                                                    Summary                         = sumario.DescricaoSumario,
                                                    SummaryNotes                    = "",
                                                    NationalLessonState             = estado,
                                                    RemunerationRegimen             = remuneracao, 
                                                    LessonAttendance                = presencas
                                                }
                                            };

                                            lessons.Add(linha);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return lessons;
        }

        /// <summary>
        /// Maps missing-lesson events to untaught lessons. One lesson row is produced for each
        /// schedule id found for a slot, so a single class slot can yield several rows sharing one
        /// LessonId, one per schedule, plus one extra row for a vacancy.
        /// </summary>
        internal static List<Lesson> NaoDadas(List<EventoEmFalta> sumariosEmFalta, PeriodoAulas periodo, int anoLetivo, string nifUnidadeOrganica, HorarioBaseManagerService.AlocadorIdHorario alocadorIdHorario, LookupDistribuicaoContainer helperDistribuicao)
        {
            var lessons = new List<Lesson>();
            // Besides skipping empty work, this return keeps datasEmFalta.Min() and Max() below
            // from throwing.
            if (!sumariosEmFalta.Any()) return lessons;

            var estadoAulaMapper = new EstadoNacionalAulaMapper();
            var lookDisciplina = new LessonDisciplinaLookup();

            var temProfissional = InovarServices.SubSistema.TemProfissional(false);
            var lookLocal = new TurmaLocalCodeLookup(anoLetivo, temProfissional);

            var lookMe = new CodigoTurmaMeLookup(
                sumariosEmFalta.Select(x => Tuple.Create(x.TurmaId, x.AppItem)).Distinct().ToList());

            var lookGrupoRecrutamento = new DisciplinaGrupoRecrutamentoLookup(
                idsDisciplina: sumariosEmFalta.Select(x => x.DisciplinaId).Distinct(),
                idsTurmaPorApp: sumariosEmFalta.Select(x => Tuple.Create(x.TurmaId, x.AppItem)).Distinct(),
                anoLetivo: anoLetivo);

            var idsProfessoresEmFalta = sumariosEmFalta.Select(x => x.ProfessorId).Distinct().ToList();

            var datasEmFalta = sumariosEmFalta.Select(x => x.Dia.Date);
            var lookHoraExtra = new LookupHorasExtra(idsProfessoresEmFalta, 
                datasEmFalta.Min(), 
                datasEmFalta.Max());

            var nifAprovadorSubstituicao = UtilService.DaNifAprovadorSubstituicoes();

            // One assignment lookup per distinct key from ChaveAtribuicao, so several events of
            // the same teacher, day and slot share it. Unlike the taught path, the substituted
            // teacher and the substituted offer are passed as 0.
            var atribuicoes = new Dictionary<string, AtribuicaoAula>();
            foreach (var s in sumariosEmFalta)
            {
                var key = ChaveAtribuicao(s.ProfessorId, s.AppItem, s.Dia, s.TurmaId, s.DisciplinaId, s.GrupoOpcaoId, s.TipoDisciplinaId, s.Turno);
                if (!atribuicoes.ContainsKey(key))
                    atribuicoes[key] = helperDistribuicao.GetAtribuicaoAula(s.AppItem, s.ProfessorId, s.Dia, s.TurmaId, s.DisciplinaId, s.GrupoOpcaoId, s.TipoDisciplinaId, s.Turno, 0, 0);
            }

            // Teacher identities come from the event data itself; the first event seen for each
            // teacher supplies the NIF and the name, with any " (*)" marker removed.
            var professores = new Dictionary<int, InovarDal.DALIDENT.Professor>();
            foreach (var s in sumariosEmFalta)
            {
                if (!professores.ContainsKey(s.ProfessorId))
                    professores[s.ProfessorId] = new InovarDal.DALIDENT.Professor
                    {
                        NumeroContribuinte = s.ProfessorNIF,
                        Nome = s.Professor.Replace(" (*)", "")
                    };
            }

            // Titular teachers not already known from the events are resolved in one DaIdentProfs
            // call; only positive ids are requested and added.
            var idsOutrosTitulares = atribuicoes.Values
                .Where(a => a.Titular != null && a.Titular.IdProfessor > 0 && !professores.ContainsKey(a.Titular.IdProfessor))
                .Select(a => a.Titular.IdProfessor)
                .Distinct()
                .ToList();
            if (idsOutrosTitulares.Any())
            {
                var outrosTitulares = UtilService.DaIdentProfs(idsOutrosTitulares);
                foreach (var kv in outrosTitulares.Where(p => p.Key > 0))
                    professores[kv.Key] = kv.Value;
            }

            // Events are grouped by school code, then by curricular matrix, class and app, then by
            // full lesson slot, so the discipline and class codes are resolved once per class
            // group.
            foreach (var porEscola in sumariosEmFalta.GroupBy(x => x.CodigoEscolaMISI))
            {
                var ofertaTurmas = porEscola.GroupBy(x => $"{x.MatrizCurricularId}#{x.TurmaId}#{(int)x.AppItem}");

                foreach (var ofertaTurma in ofertaTurmas)
                {
                    // Every event in the group shares matrix, class and app through the grouping
                    // key, so the first event is enough to resolve the discipline.
                    var disciplinaInfo = lookDisciplina.GetDisciplina(ofertaTurma.First().MatrizCurricularId, ofertaTurma.First().TurmaId, (int)ofertaTurma.First().AppItem);

                    if (disciplinaInfo != null && !string.IsNullOrEmpty(disciplinaInfo.CodDisciplina) && disciplinaInfo.CodDisciplina != DisciplinaCodeLookup.CodDisciplinaPorModulos)
                    {
                        var codDisciplina = disciplinaInfo.CodDisciplina;

                        var primeiroEvento = ofertaTurma.First();
                        var codigoTurmaLocal = lookLocal.BuildCodigoTurma(primeiroEvento.AppItem, primeiroEvento.TurmaId, primeiroEvento.AnoId);
                        var codigoTurmaMe = lookMe.GetCodigoTurmaME(primeiroEvento.TurmaId, primeiroEvento.AppItem);

                        if (!string.IsNullOrWhiteSpace(codigoTurmaMe))
                        {
                            // The key includes the start date and time, so each group is one
                            // lesson occurrence and its events differ only by teacher.
                            var aulasEmFalta = ofertaTurma.GroupBy(x => $"{(int)x.AppItem}#{x.TurmaId}#{x.DisciplinaId}#{x.GrupoOpcaoId}#{x.TipoDisciplinaId}#{x.Turno}#{x.DataInicio}");

                            foreach (var aulaEmFalta in aulasEmFalta)
                            {
                                var s = aulaEmFalta.First();
                                // A discipline type of zero or below yields an empty secondary
                                // type code, which is then passed to GetFormacao.
                                var codTipoDisciplinaSecundario = s.TipoDisciplinaId > 0 ? lookDisciplina.GetTipoDisciplinaSecundario(s.TipoDisciplinaId) : "";
                                var duracao = (int)(s.DataTermo - s.DataInicio).TotalMinutes;
                                var lessonId = LessonMappingHelpers.BuildLessonId(codigoTurmaMe, codDisciplina, s.DataInicio, duracao);

                                // A slot dated today or later counts as still to be taught, which
                                // changes the state the mapper returns.
                                var aulaEstaALecionar = s.Dia.Date >= periodo.Hoje;

                                var grupoRecrutamento = lookGrupoRecrutamento.GetGrupoRecrutamento(s.DisciplinaId, s.TurmaId, s.AppItem);

                                if (!string.IsNullOrEmpty(grupoRecrutamento))
                                {
                                    // Only events whose NIF passes the teacher check take part in
                                    // schedule grouping; vacancy events are handled separately
                                    // below.
                                    var professoresDaquelaAula = aulaEmFalta.Where(x => NifDocente.Docente(x.ProfessorNIF, nifUnidadeOrganica)).ToList();
                                    var atribuicoesAula = professoresDaquelaAula
                                        .Select(x => new { Evento = x, Atribuicao = atribuicoes[ChaveAtribuicao(x.ProfessorId, x.AppItem, x.Dia, x.TurmaId, x.DisciplinaId, x.GrupoOpcaoId, x.TipoDisciplinaId, x.Turno)] })
                                        .ToList();

                                    // Teachers count as placed when their planned assignment
                                    // carries Info; the schedule is resolved from the planned
                                    // teacher, the substitution details and the titular, exactly
                                    // as on the taught path.
                                    var porHorario = AgruparPorHorario(
                                        professores: atribuicoesAula,
                                        idProfessor: p => p.Evento.ProfessorId,
                                        colocado: p => p.Atribuicao.Planeado.Info != null,
                                        horario: p => alocadorIdHorario.TryResolveAula(
                                            idEscola: s.CodigoEscolaMISI,
                                            grupoRecrutamento: grupoRecrutamento,
                                            fkProfessor: p.Atribuicao.Planeado.IdProfessor,
                                            substituicao: p.Atribuicao.Planeado.IsSubstituicao,
                                            motivoSubstituicao: p.Atribuicao.Planeado.Motivo,
                                            fkTitular: DocenteAssignmentBuilder.TitularDoHorario(p.Atribuicao, id => helperDistribuicao.GetOfertaProfessorPorId(s.AppItem, id)),
                                            appItem: (int)s.AppItem, idTurma: s.TurmaId, idDisciplina: s.DisciplinaId,
                                            dia: s.Dia, horaInicio: s.HoraInicio))
                                        .Select(p => new { IdHorario = p.Key, Professores = p.Value, SemDocente = false })
                                        .ToList();

                                    // A vacancy event on the same slot adds at most one further
                                    // row, built from the first such event.
                                    var eventoPlaceholder = aulaEmFalta.FirstOrDefault(x => NifDocente.Vaga(x.ProfessorNIF, nifUnidadeOrganica));

                                    if (eventoPlaceholder != null)
                                    {
                                        var idHorarioPlaceholder = alocadorIdHorario.TryResolveSemDocente(eventoPlaceholder.ProfessorId, (int)s.AppItem, s.TurmaId, s.DisciplinaId, s.Turno);

                                        // Take(0).ToList() makes an empty list of the same
                                        // anonymous type, so the vacancy entry fits into
                                        // porHorario; its SemDocente flag is true.
                                        if (!string.IsNullOrWhiteSpace(idHorarioPlaceholder))
                                            porHorario.Add(new { IdHorario = idHorarioPlaceholder, Professores = atribuicoesAula.Take(0).ToList(), SemDocente = true });
                                    }

                                    foreach (var grupoHorario in porHorario)
                                    {
                                        // The Indefinido state of any event in the group feeds the
                                        // lesson state below.
                                        var temEventoIndefinido = grupoHorario.Professores.Any(p => p.Evento.Estado == EstadoEventoEmFalta.Indefinido);

                                        var docentesDoHorario = grupoHorario.Professores
                                            .Select(p => DocenteAssignmentBuilder.BuildAula(p.Atribuicao, professores, nifUnidadeOrganica, nifAprovadorSubstituicao))
                                            .ToList();

                                        // Overtime is checked only for the first teacher in the
                                        // group. The SemDocente test comes first and
                                        // short-circuits, so the empty teacher list of a vacancy
                                        // row is never indexed; groups from AgruparPorHorario are
                                        // never empty.
                                        var remuneracao = !grupoHorario.SemDocente && lookHoraExtra.GetHoraExtra(
                                            grupoHorario.Professores[0].Evento.ProfessorId,
                                            s.Dia,
                                            s.HoraInicio, s.AppItem) != null
                                            ? "2"
                                            : "1";

                                        var linha = new Lesson
                                        {
                                            LessonId = lessonId,
                                            SchoolId = porEscola.Key,
                                            ClassId = codigoTurmaMe,
                                            LocalClassId = codigoTurmaLocal,
                                            SubjectId = codDisciplina,
                                            StartDateTime = s.DataInicio.ToString(LessonMappingHelpers.ApiDateTimeFormat),
                                            SubjectParam = disciplinaInfo.ParametroDisciplinaMISI,
                                            SubjectTraining = LessonMappingHelpers.GetFormacao(codTipoDisciplinaSecundario),
                                            LessonDuration = duracao,
                                            ScheduleId = grupoHorario.IdHorario,
                                            RemunerationRegimen = remuneracao,
                                            SemDocenteColocado = grupoHorario.SemDocente
                                        };

                                        var diaAula = s.DataInicio.ToString(LessonMappingHelpers.ApiDateFormat);

                                        // Assignments for the same faculty member within one
                                        // schedule are merged into a single entry for the lesson
                                        // day by NasaLessonExportService.JuntarAtribuido.
                                        linha.AssignedFacultyMember = docentesDoHorario
                                            .Where(d => d.Atribuido != null)
                                            .Select(d => d.Atribuido)
                                            .GroupBy(a => a.FacultyMemberId)
                                            .Select(g => NasaLessonExportService.JuntarAtribuido(g.ToList(), diaAula))
                                            .ToList();

                                        linha.LocalTemporaryFacultyMember = docentesDoHorario
                                            .Where(d => d.Temporario != null)
                                            .Select(d => d.Temporario)
                                            .GroupBy(t => t.FacultyMemberId)
                                            .Select(g => NasaLessonExportService.JuntarTemporario(g.ToList(), diaAula))
                                            .ToList();

                                        // Counted while both lists still exist; nulling them first
                                        // would throw here.
                                        var nDocentes = linha.AssignedFacultyMember.Count + linha.LocalTemporaryFacultyMember.Count;
                                        linha.FacultyMembersNumber = nDocentes > 0 ? (int?)nDocentes : null;

                                        // Empty faculty lists are sent as null rather than as
                                        // empty lists.
                                        if (!linha.AssignedFacultyMember.Any()) linha.AssignedFacultyMember = null;
                                        if (!linha.LocalTemporaryFacultyMember.Any()) linha.LocalTemporaryFacultyMember = null;

                                        // The single record's state depends on whether the lesson
                                        // is still to be taught, whether this is the vacancy row,
                                        // and whether any event is undefined.
                                        linha.LessonRecord = new List<LessonRecord>
                                        {
                                            LessonMappingHelpers.RegistoAulaNaoDada(
                                                docentes: docentesDoHorario,
                                                subjectId: codDisciplina,
                                                subjectParam: disciplinaInfo.ParametroDisciplinaMISI,
                                                subjectTraining: LessonMappingHelpers.GetFormacao(codTipoDisciplinaSecundario),
                                                inicio: s.DataInicio,
                                                estado: estadoAulaMapper.GetEstadoAula(aulaEstaALecionar, grupoHorario.SemDocente, temEventoIndefinido),
                                                regime: remuneracao)
                                        };

                                        lessons.Add(linha);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return lessons;
        }

        /// <summary>
        /// One attendance row per student with a non-empty IGEFE id, counting only enrolment lines
        /// for which EsteveNaAula holds on the lesson date. Lines that map to the same IGEFE id are
        /// merged, and the first non-zero absence type among them wins. Types 0 and 6 count as
        /// present, and type 4 also adds the Tipo14 justification code. For example, two lines with
        /// types 0 and 4 give type 4, Present false, and the justification set.
        /// </summary>
        internal static List<LessonAttendance> Presencas(
            IEnumerable<StudentTurnoRow> alunosTurno,
            DateTime dataAula,
            Func<int, string> idIgefe,
            Func<int, int> tipoFalta)
        {
            return alunosTurno
                .Where(l => l.EsteveNaAula(dataAula))
                .GroupBy(l => idIgefe(l.FK_Aluno))
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .Select(g =>
                {
                    var fkTipoFalta = g
                        .Select(l => tipoFalta(l.pk_linhamatricula))
                        .FirstOrDefault(t => t != 0);

                    return new LessonAttendance
                    {
                        StudentId = g.Key,
                        Present = fkTipoFalta == 0 || fkTipoFalta == 6,
                        AbsenceType = LessonMappingHelpers.GetTipoFalta(fkTipoFalta),
                        AbsenceJustification = fkTipoFalta == 4 ? JustificationEnum.Tipo14.Codigo : null
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Groups teachers by the schedule id that horario resolves for each. When nobody is
        /// placed, everyone goes into one group keyed by the schedule of the teacher with the
        /// lowest id, or no group at all if that schedule is blank. Otherwise unplaced teachers are
        /// left out, and placed ones with a blank schedule are dropped. For example, placed 7→H1,
        /// unplaced 3, and placed 9→H1 give one group H1 holding 7 and 9. Groups come out in order
        /// of first appearance, and none is empty.
        /// </summary>
        internal static List<KeyValuePair<string, List<T>>> AgruparPorHorario<T>(
            IEnumerable<T> professores,
            Func<T, int> idProfessor,
            Func<T, bool> colocado,
            Func<T, string> horario)
        {
            var todos = professores.OrderBy(idProfessor).ToList();
            var comHorario = todos.Where(colocado).ToList();

            if (!comHorario.Any())
            {
                var chaveSemDocente = todos.Any() ? horario(todos[0]) : null;
                return string.IsNullOrWhiteSpace(chaveSemDocente)
                    ? new List<KeyValuePair<string, List<T>>>()
                    : new List<KeyValuePair<string, List<T>>> { new KeyValuePair<string, List<T>>(chaveSemDocente, todos) };
            }

            return comHorario
                .Select(p => new { P = p, Id = horario(p) })
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .GroupBy(x => x.Id)
                .Select(g => new KeyValuePair<string, List<T>>(g.Key, g.Select(x => x.P).ToList()))
                .ToList();
        }

        /// <summary>
        /// Joins the assignment inputs with "#" and formats the day as yyyyMMdd, so the time of day
        /// is ignored and events of one teacher on the same day and slot share a key.
        /// </summary>
        private static string ChaveAtribuicao(
            int idProfessor,
            InovarMais.Core.Shared.AppItem appItem,
            DateTime dia,
            int idTurma,
            int idDisciplina,
            int idGrupo,
            int idTipoD,
            int turno)
        {
            return string.Join("#",
                idProfessor,
                (int)appItem,
                dia.ToString("yyyyMMdd"),
                idTurma,
                idDisciplina,
                idGrupo,
                idTipoD,
                turno);
        }
    }
}
