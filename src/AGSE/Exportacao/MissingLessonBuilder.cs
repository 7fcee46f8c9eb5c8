/*
 * Builds Lesson export records for lesson events that still lack a summary in one month. It
 * fetches the month's missing-lesson events and drops discarded ones. It builds the lookups once
 * from that event set, then groups events by school, then by curricular matrix, class and app
 * item, then by time slot, producing at most one Lesson per slot. Each lesson gets faculty lists
 * split on TpDocAula, a schedule id from the allocator, a remuneration regimen from the overtime
 * lookup and a single LessonRecord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.AGSE.Exportacao.Lookups;
using galnevex.Integrations.AGSE.Mappers;

namespace galnevex.Integrations.AGSE.Exportacao
{
	public class MissingLessonBuilder
	{
		public List<Lesson> Build(DateTime referenceMonth, int anoLetivo, string nifUnidadeOrganica,
			HorarioBaseManagerService.AlocadorIdHorario alocadorIdHorario,
			InovarServices.GLOBAL_.MonitorizacaoSumarios.LookupDistribuicaoContainer helperDistribuicao)
		{
			List<Lesson> result = new List<Lesson>();

			// The range runs from day 1 at midnight to the month's last day at 23:59:00; for a
			// 30-day month, dtFim is day 30 at 23:59.
			DateTime dtIni = new DateTime(referenceMonth.Year, referenceMonth.Month, 1);
			DateTime dtFim = new DateTime(referenceMonth.Year, referenceMonth.Month, DateTime.DaysInMonth(referenceMonth.Year, referenceMonth.Month), 23, 59, 0);

			var eventos = new InovarServices.GLOBAL_.SumariosService()
				.GetEventosEmFalta(dtIni, dtFim, anoLetivo, 0, true)
				.FindAll(x => x.Estado != InovarServices.GLOBAL_.SumariosService.EstadoEventoEmFalta.Descartado);

			// Returning early also keeps the Min and Max calls below from running on an empty
			// sequence, which would throw.
			if (!eventos.Any()) return result;

			EstadoNacionalAulaMapper mapperEstadoNacional = new EstadoNacionalAulaMapper();
			LessonDisciplinaLookup lookupDisciplina = new LessonDisciplinaLookup();
			var temProf = InovarServices.SubSistema.TemProfissional(false);
			TurmaLocalCodeLookup lookupTurmaLocal = new TurmaLocalCodeLookup(anoLetivo, temProf);
			// The class-code lookup is primed only with the distinct class and app-item pairs
			// present in these events.
			CodigoTurmaMeLookup lookupTurmaME = new CodigoTurmaMeLookup(eventos.Select(x => Tuple.Create(x.TurmaId, x.AppItem)).Distinct().ToList());
			DisciplinaGrupoRecrutamentoLookup lookupGrupoRec = new DisciplinaGrupoRecrutamentoLookup(
				eventos.Select(x => x.DisciplinaId).Distinct(), eventos.Select(x => x.TurmaId).Distinct(), anoLetivo);

			var idsProfs = eventos.Select(x => x.ProfessorId).Distinct().ToList();
			// The overtime lookup covers only these professors, between the earliest and latest
			// event day.
			DateTime firstDay = eventos.Min(x => x.Dia.Date);
			DateTime lastDay = eventos.Max(x => x.Dia.Date);
			InovarServices.HorasExtras.LookupHorasExtra lookupHoraExtra = new InovarServices.HorasExtras.LookupHorasExtra(idsProfs, firstDay, lastDay);

			foreach (var agrupadoEscola in eventos.GroupBy(x => x.CodigoEscolaMISI))
			{
				// The key joins matrix, class and app item with '#', so events that differ in any
				// one of them fall into separate groups.
				foreach (var agrupadoDisciplinaTurma in agrupadoEscola.GroupBy(x => x.MatrizCurricularId + "#" + x.TurmaId + "#" + (int)x.AppItem))
				{
					var disciplinaInfo = lookupDisciplina.GetDisciplina(
						agrupadoDisciplinaTurma.First().MatrizCurricularId,
						agrupadoDisciplinaTurma.First().TurmaId,
						(int)agrupadoDisciplinaTurma.First().AppItem);

					// A group whose discipline has no code, or has the "--" code, produces no
					// lessons.
					if (disciplinaInfo == null || string.IsNullOrEmpty(disciplinaInfo.CodDisciplina)) continue;
					if (disciplinaInfo.CodDisciplina == "--") continue;

					string codigoDisciplina = disciplinaInfo.CodDisciplina;
					// Class and app item are part of the group key, so the first event gives the
					// class codes for the whole group.
					var sampleEvento = agrupadoDisciplinaTurma.First();
					string codigoTurmaLocal = lookupTurmaLocal.BuildCodigoTurma(sampleEvento.AppItem, sampleEvento.TurmaId, sampleEvento.AnoId);
					string codigoTurmaME = lookupTurmaME.GetCodigoTurmaME(sampleEvento.TurmaId, sampleEvento.AppItem);

					// DataInicio is in the key, so each start time becomes its own lesson, and the
					// events inside one slot normally differ only by professor.
					foreach (var agrupadoAulas in agrupadoDisciplinaTurma.GroupBy(x => (int)x.AppItem + "#" + x.TurmaId + "#" + x.DisciplinaId + "#" + x.GrupoOpcaoId + "#" + x.TipoDisciplinaId + "#" + x.Turno + "#" + x.DataInicio))
					{
						var ev = agrupadoAulas.First();
						string tipoDisciplina = ev.TipoDisciplinaId > 0 ? lookupDisciplina.GetTipoDisciplinaSecundario(ev.TipoDisciplinaId) : "";
						// The duration comes from the first event and is truncated to whole
						// minutes; for example, 10:00 to 10:50 gives 50.
						int duracaoMin = (int)(ev.DataTermo - ev.DataInicio).TotalMinutes;

						// Entries whose NIF equals the organic unit's NIF, or is empty or "0", are
						// not counted as teachers.
						var distinctProfs = agrupadoAulas.Where(x => x.ProfessorNIF != nifUnidadeOrganica && x.ProfessorNIF != "" && x.ProfessorNIF != "0").ToList();
						var docentes = distinctProfs.Select(x => DocenteAssignmentBuilder.Build(
							helperDistribuicao, ev.AppItem, x.ProfessorId, ev.Dia,
							ev.TurmaId, ev.DisciplinaId, ev.GrupoOpcaoId, ev.TipoDisciplinaId, ev.Turno,
							InovarServices.EnsinoBasico.UtilService.CInteger(x.ProfessorNIF),
							x.Professor.Replace(" (*)", ""), duracaoMin)).ToList();

						// docInfo is read before the removal below, so it matches prof. It is null
						// only when no professor remains, and in that case prof is also null and
						// docInfo is never used.
						var docInfo = docentes.FirstOrDefault();
						docentes.RemoveAll(x => x.NifDoc == 0);

						string idAula = LessonMappingHelpers.BuildLessonId(codigoTurmaME, codigoDisciplina, ev.DataInicio, duracaoMin);
						string estadoNacional = mapperEstadoNacional.GetEstadoAula(agrupadoAulas.Any(e => e.Estado == InovarServices.GLOBAL_.SumariosService.EstadoEventoEmFalta.Eliminado));

						var prof = distinctProfs.FirstOrDefault();
						string grupoRecrutamento = lookupGrupoRec.GetGrupoRecrutamento(ev.DisciplinaId, ev.TurmaId, ev.AppItem);
						string horarioId = prof != null
							? alocadorIdHorario.TryResolve(ev.CodigoEscolaMISI, grupoRecrutamento, prof.ProfessorId, docInfo.TpDocAula == "2", docInfo.MotivoSubDoc)
							: null;

						// A slot with no professor, or with no schedule the allocator can resolve,
						// is left out of the export.
						if (string.IsNullOrWhiteSpace(horarioId)) continue;

						// The regimen is "2" when an overtime entry exists for the professor at
						// that day, hour and app item, and "1" otherwise.
						string regimeRemuneracao = (prof != null && lookupHoraExtra.GetHoraExtra(prof.ProfessorId, ev.Dia, ev.HoraInicio, ev.AppItem) != null)
							? "2" : "1";

						var lesson = new Lesson
						{
							LessonId = idAula,
							SchoolId = agrupadoEscola.Key,
							ClassId = codigoTurmaME,
							LocalClassId = codigoTurmaLocal,
							SubjectId = codigoDisciplina,
							StartDateTime = ev.DataInicio.ToString("yyyy-MM-ddTHH:mm:ss"),
							SubjectParam = disciplinaInfo.ParametroDisciplinaMISI,
							SubjectTraining = LessonMappingHelpers.GetFormacao(tipoDisciplina),
							LessonDuration = duracaoMin,
							ScheduleId = horarioId,
							RemunerationRegimen = regimeRemuneracao
						};

						// Teachers with TpDocAula "2" go to the temporary list instead, and any
						// entry missing either period date appears in neither list.
						lesson.AssignedFacultyMember = docentes
							.Where(d => d.TpDocAula != "2" && d.PeriodoInicio != null && d.PeriodoFim != null)
							.Select(d => new AssignedFacultyMember
							{
								FacultyMemberId = d.NifDoc,
								FacultyMemberName = d.NomeDoc,
								AssignmentDate = d.PeriodoInicio.Value.ToString("yyyy-MM-dd"),
								StartDate = d.PeriodoInicio.Value.ToString("yyyy-MM-dd"),
								EndDate = d.PeriodoFim.Value.ToString("yyyy-MM-dd")
							}).ToList();

						lesson.LocalTemporaryFacultyMember = docentes
							.Where(d => d.TpDocAula == "2" && d.PeriodoInicio != null && d.PeriodoFim != null)
							.Select(d => new LocalTemporaryFacultyMember
							{
								FacultyMemberId = d.NifDoc,
								FacultyMemberName = d.NomeDoc,
								ReplacementReasonId = d.MotivoSubDoc,
								ApproverId = d.NifAprDoc ?? 0,
								AssignmentDate = d.PeriodoInicio.Value.ToString("yyyy-MM-dd"),
								StartDate = d.PeriodoInicio.Value.ToString("yyyy-MM-dd"),
								EndDate = d.PeriodoFim.Value.ToString("yyyy-MM-dd")
							}).ToList();

						// The count is taken before empty lists are set to null; with no teachers,
						// both lists and the count end up null.
						int totalNumDocentes = lesson.AssignedFacultyMember.Count + lesson.LocalTemporaryFacultyMember.Count;
						lesson.FacultyMembersNumber = totalNumDocentes > 0 ? totalNumDocentes : (int?)null;
						if (!lesson.AssignedFacultyMember.Any()) lesson.AssignedFacultyMember = null;
						if (!lesson.LocalTemporaryFacultyMember.Any()) lesson.LocalTemporaryFacultyMember = null;

						// The record prefers a regular teacher and falls back to a temporary one.
						// If docentes is empty, the record's faculty fields stay null.
						var docForRecord = docentes.FirstOrDefault(d => d.TpDocAula != "2") ?? docentes.FirstOrDefault(d => d.TpDocAula == "2");

						lesson.LessonRecord = new List<LessonRecord>
						{
							new LessonRecord
							{
								FacultyMemberId = docForRecord?.NifDoc,
								FacultyMemberName = docForRecord?.NomeDoc,
								FacultyMemberType = docForRecord?.TpDocAula,
								SubjectId = codigoDisciplina,
								SubjectParam = disciplinaInfo.ParametroDisciplinaMISI,
								SubjectTraining = LessonMappingHelpers.GetFormacao(tipoDisciplina),
								StartDateTime = ev.DataInicio.ToString("yyyy-MM-ddTHH:mm:ss"),
								NationalLessonState = estadoNacional,
								RemunerationRegimen = regimeRemuneracao
							}
						};

						result.Add(lesson);
					}
				}
			}

			return result;
		}
	}
}
