/*
 * Tests the AGSE export path end to end. NasaScheduleExportService turns stored ManchaHoraria rows
 * into a schedule request and weekly batches. NasaLessonExportService joins the generated mancha
 * with sumários and absences to build lesson payloads. AGSEExportApiService posts both kinds of
 * payload to a local AgseEduConnectServer and reports acceptance or field errors. The lesson tests
 * first insert timetable, enrolment and MISI code rows with SQL.X, then call
 * ManchaHorariaAnoLetivoService.Gerar, so a mancha row exists before anything is exported. The
 * remaining tests check the national lesson-state mapper, attendance building, lesson ids and the
 * teacher-substitution lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo;
using galnevex.Integrations.AGSE.Mappers;
using galnevex.Integrations.AGSE.Exportacao.Lookups;
using InovarServices.GLOBAL_.MonitorizacaoSumarios;
using galnevex.Integrations.Models;
using InovarMais.Core;
using InovarMais.Core.Shared;
using Newtonsoft.Json;
using Servers.AGSE;
using Xunit;
using static galnevex.Integrations.Tests.AgseHorariosTests;

namespace galnevex.Integrations.Tests
{
    /// <summary>The AGSE export: the schedule and lesson payloads, sent to the AGSE EduConnect stand-in.</summary>
    public class AgseExportacaoTests : BaseDados
    {
        /// <summary>
        /// xUnit builds a new instance for every Fact, so every test starts with the first period
        /// beginning on Thursday 12 September 2024. The weekly batches are counted from that date's
        /// Monday, 9 September.
        /// </summary>
        public AgseExportacaoTests()
        {
            SQL.X(BdItem.Ident, "UPDATE D_AnoLectivo SET P1DataInicio = '20240912' WHERE Ano = 2024");
        }

        [Fact]
        public void NasaScheduleExportService_gera_o_pedido_os_envios_semanais_e_marca_as_recusas()
        {
            // Schedule A has two weekly rows, on days 2 and 4, and schedule B starts a week later.
            // The ids checked below are read from the objects that Gravar returns.
            var linhas = Gravar(Linha("A", 7, idDia: "2"), Linha("A", 7, idDia: "4"), Linha("B", 7, inicio: "2024-09-23"));
            // The class code of B is cleared both in memory and in the table. Generate reads the
            // table, and the single schedule asserted below shows that B, having no class code, is
            // left out of the request.
            linhas[2].IdTurma = "";
            SQL.X(BdItem.Ident, "UPDATE H_ManchaHoraria SET IdTurma = '' WHERE IdHorario = 'B'");

            Dictionary<int, string> ids;
            // Besides the request, Generate fills ids, a map from each row Id it included to that
            // row's IdHorario. Here the keys are exactly the two row Ids of schedule A.
            var pedido = new NasaScheduleExportService().Generate(2024, out ids);
            var json = JsonConvert.SerializeObject(pedido);
            // StartsWith depends on the serialized property order. The school year "24-25" comes
            // from 2024, and facultyMemberId is the DocenteId "210000007" written as a number, not
            // a string.
            Assert.StartsWith("{\"schoolSchedules\":[{\"schoolYear\":\"24-25\",\"schoolId\":\"1001\",\"schedules\":[{\"scheduleId\":\"A\",\"recruitmentGroup\":\"500\",\"state\":\"1\",\"facultyMember\":{\"facultyMemberId\":210000007,\"facultyMemberName\":\"Carla Mendes\"", json);
            // Each row of A becomes one day of the schedule's Week, in IdDia order.
            Assert.Equal(new[] { "2", "4" }, pedido.SchoolSchedules.Single().Schedules.Single().Week.Select(d => d.DayId));
            Assert.Equal(new[] { linhas[0].Id, linhas[1].Id }, ids.Keys.OrderBy(x => x));

            // One tuple per week, from the Monday of the period start up to the week of the given
            // Wednesday: 9, 16 and 23 September. The week of the 9th carries no request (Item2 is
            // null) because no row starts before the 16th.
            var semanas = new NasaScheduleExportService().GenerateSemanas(2024, new DateTime(2024, 9, 25));
            Assert.Equal(new[] { new DateTime(2024, 9, 9), new DateTime(2024, 9, 16), new DateTime(2024, 9, 23) }, semanas.Select(s => s.Item1));
            Assert.Null(semanas[0].Item2);
            // For a Semanal row, the event carries the row's own start and end dates, not the
            // bounds of the week being sent.
            Assert.Equal("2024-09-16#2025-06-20", string.Join("#", semanas[1].Item2.SchoolSchedules[0].Schedules[0].Week[0].Events[0].StartDate, semanas[1].Item2.SchoolSchedules[0].Schedules[0].Week[1].Events[0].EndDate));

            // A refusal as the sender would return it: not valid, HTTP 400, and one error entry
            // with a title and a detail.
            var recusa = new ValidationResult<AGSEExportApiResult>(false, "BadRequest", new AGSEExportApiResult
            {
                ParsedResponse = new AGSEExportApiResponse { Status = 400, Errors = new List<AGSEExportApiResponseError> { new AGSEExportApiResponseError { Title = "scheduleId", Detail = "inválido" } } }
            });
            // EnviarSemana passes the request to the delegate and maps each refused scheduleId to
            // "title: detail". A is the only schedule, so the result is the single entry A.
            Assert.Equal("A=scheduleId: inválido", string.Join(",", NasaScheduleExportService.EnviarSemana(pedido, p => recusa).Select(kv => kv.Key + "=" + kv.Value)));
            // When the send is accepted, nothing is refused and the map is empty.
            Assert.Empty(NasaScheduleExportService.EnviarSemana(pedido, p => new ValidationResult<AGSEExportApiResult>(true, "", null)));
        }

        /// <summary>Monday 08:30 Mathematics of 7.º A (Carla Mendes) in the timetable; the sumário of 7 October, with Ana absent.</summary>
        private static void AulasDeOutubro()
        {
            // DiaSemana 1 is Monday in this table. Gerar turns it into IdDia 2, because IdDia
            // counts Sunday as 1.
            SQL.X(BdItem.Regular, "INSERT INTO H_Horario (AnoLectivo, FK_OfertaTurno, DiaSemana, HoraInicio, HoraTermo, Sala) VALUES (2024, 300, 1, '08:30', '09:20', 'S1')");
            // These three updates have no WHERE clause, so they change every class, enrolment and
            // enrolment line in the Regular data.
            SQL.X(BdItem.Regular, "UPDATE M_Turma SET FK_Ano = 7");
            SQL.X(BdItem.Regular, "UPDATE M_Matricula SET ExportaAlunoMISI = 1");
            SQL.X(BdItem.Regular, "UPDATE M_LinhaMatricula SET FK_SituacaoMatricula = 1");
            // The only sumário: it falls on the first Monday of October for offer 300, so that
            // lesson is the one exported as given.
            SQL.X(BdItem.Regular, "INSERT INTO P_ProfessorSumario (FK_OfertaTurno, FK_Turma, FK_Disciplina, DataSumario, FK_Professor, HoraInicio, HoraTermo, Descricao, DataEscrita) VALUES (300, 10, 500, '20241007', 7, '08:30', '09:20', 'Equações', '20241007')");
            SQL.X(BdItem.Regular, "INSERT INTO M_MatriculaFalta (FK_LinhaMatricula, DataFalta, HoraInicio, HoraTermo, FK_TipoFalta) VALUES (1000, '20241007', '08:30', '09:20', 1)");
            // The subject's MISI code "410" is stored as JSON in Igefe, and D_TurmaMISI gives
            // class code "7A". Together they form the prefix of the lesson id, 7A_410.
            SQL.X(BdItem.Regular, "INSERT INTO D_DisciplinaTurmaMISI (FK_MatrizCurricular, FK_Turma, AppItem, Igefe, ExportarParaMISI) VALUES (400, 10, 2, '{\"cod_disciplina\":\"410\"}', 1)");
            SQL.X(BdItem.Regular, "INSERT INTO D_TurmaMISI (FK_Turma, AppItem, CodigoDGEstE) VALUES (10, 2, '7A')");
            // ID_IGEFE is the value sent as StudentId in the attendance.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET ID_IGEFE = 'IG1' WHERE PK_IdentAluno = 1");
            SQL.X(BdItem.Ident, "INSERT INTO C_GrupoRecrutamentoDisciplina (IdDisciplina, IdNivel, GrupoRecrutamento) VALUES (500, 3, '500')");
            // Gerar must succeed here, because the lesson tests read the mancha it writes.
            Assert.True(ManchaHorariaAnoLetivoService.Gerar(2024, "admin", null).Ok);
        }

        [Fact]
        public void NasaLessonExportService_gera_as_aulas_do_mes_dadas_e_nao_dadas_com_os_horarios_da_mancha()
        {
            AulasDeOutubro();
            // Gerar produces exactly one mancha row, and its IdHorario is expected on every
            // lesson.
            var idHorario = HorarioBaseManagerService.GetAtuais(2024).Single().IdHorario;

            // PeriodoAulas.DoMes covers all of October. The lessons are sorted by start time, so
            // they can be compared by position.
            var aulas = new NasaLessonExportService().Generate(PeriodoAulas.DoMes(2024, 10), 2024, null).Lessons.OrderBy(l => l.StartDateTime).ToList();

            // October has four Mondays. Only the first has a sumário, so it is A01 and the rest
            // are N01. The id is class_subject_yyyyMMdd_HHmm_minutes, and 08:30–09:20 gives 50.
            Assert.Equal(new[] { "7A_410_20241007_0830_50#A01", "7A_410_20241014_0830_50#N01", "7A_410_20241021_0830_50#N01", "7A_410_20241028_0830_50#N01" },
                aulas.Select(a => a.LessonId + "#" + a.LessonRecord.Single().NationalLessonState));
            // Every lesson carries the same schedule, the school "1001" and the teacher's NIF from
            // the mancha.
            Assert.All(aulas, a => Assert.Equal(idHorario + "#1001#210000007", a.ScheduleId + "#" + a.SchoolId + "#" + a.AssignedFacultyMember.Single().FacultyMemberId));
            var dada = aulas[0].LessonRecord.Single();
            // The sumário's text and duration go into the given lesson. The one absence appears as
            // StudentId IG1, Present False and AbsenceType 1.
            Assert.Equal("Equações#50#IG1#False#1", string.Join("#", dada.Summary, dada.Duration, dada.LessonAttendance.Single().StudentId, dada.LessonAttendance.Single().Present, dada.LessonAttendance.Single().AbsenceType));
            // An undelivered lesson has no attendance at all: the list is null, not empty.
            Assert.Null(aulas[1].LessonRecord.Single().LessonAttendance);
        }

        [Fact]
        public void Gerar_e_NasaLessonExportService_levam_o_horario_e_os_sumarios_da_escola_profissional()
        {
            // Sexta 14:00 de Programação da TI (profissional: AppItem 1), o 1.º período a começar a 19/9; o sumário de 11 de outubro
            SQL.X(BdItem.Profissional, "UPDATE D_AnoLectivo SET P1DataInicio = '20240919' WHERE Ano = 2024");
            // Friday (DiaSemana 5) in the Profissional data, on offer 310.
            SQL.X(BdItem.Profissional, "INSERT INTO H_Horario (AnoLectivo, FK_OfertaTurno, DiaSemana, HoraInicio, HoraTermo, Sala) VALUES (2024, 310, 5, '14:00', '14:50', 'L1')");
            // With no WHERE clause, every sumário in the Profissional data gets this teacher, this
            // time and a date written on the second Friday of October.
            SQL.X(BdItem.Profissional, "UPDATE P_ProfessorSumario SET FK_Professor = 7, HoraInicio = '14:00', HoraTermo = '14:50', Descricao = 'Ciclos', DataEscrita = '20241011'");
            // The MISI codes of the professional school are kept in the Regular data, keyed by
            // AppItem 1.
            SQL.X(BdItem.Regular, "INSERT INTO D_DisciplinaTurmaMISI (FK_MatrizCurricular, FK_Turma, AppItem, Igefe, ExportarParaMISI) VALUES (410, 20, 1, '{\"cod_disciplina\":\"481\"}', 1)");
            SQL.X(BdItem.Regular, "INSERT INTO D_TurmaMISI (FK_Turma, AppItem, CodigoDGEstE) VALUES (20, 1, 'TI')");
            SQL.X(BdItem.Ident, "INSERT INTO C_GrupoRecrutamentoDisciplina (IdDisciplina, IdNivel, GrupoRecrutamento) VALUES (510, 46, '550')");
            SQL.X(BdItem.Profissional, "UPDATE M_Matricula SET ExportarMISI = 1");
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET ID_IGEFE = 'IG2' WHERE PK_IdentAluno = 2");
            // Gerar has to read the Profissional timetable as well, or no mancha row would exist
            // for this test.
            Assert.True(ManchaHorariaAnoLetivoService.Gerar(2024, "admin", null).Ok);

            var mancha = HorarioBaseManagerService.GetAtuais(2024).Single();
            // DiaSemana 5 becomes IdDia 6. The event starts on 20 September, the first Friday on
            // or after the period start of the 19th, and ends on 20 June.
            Assert.Equal("1#20#510#6#14:00#L1#210000007#Semanal#2024-09-20#2025-06-20", string.Join("#", mancha.AppItem, mancha.FK_Turma, mancha.FK_Disciplina, mancha.IdDia, mancha.HoraInicio, mancha.Local, mancha.DocenteId, mancha.Periodicidade, mancha.EventoDocenteInicio, mancha.EventoDocenteFim));
            var aulas = new NasaLessonExportService().Generate(PeriodoAulas.DoMes(2024, 10), 2024, null).Lessons.OrderBy(l => l.StartDateTime).ToList();
            // October has four Fridays. The one with the sumário is A01.
            Assert.Equal(new[] { "TI_481_20241004_1400_50#N01", "TI_481_20241011_1400_50#A01", "TI_481_20241018_1400_50#N01", "TI_481_20241025_1400_50#N01" },
                aulas.Select(a => a.LessonId + "#" + a.LessonRecord.Single().NationalLessonState));
            var dada = aulas[1].LessonRecord.Single();
            // The student has no absence row, so they are Present. The lesson's ScheduleId is the
            // IdHorario of the professional mancha.
            Assert.Equal("Ciclos#IG2#True#" + mancha.IdHorario, string.Join("#", dada.Summary, dada.LessonAttendance.Single().StudentId, dada.LessonAttendance.Single().Present, aulas[1].ScheduleId));
        }

        [Fact]
        public void AGSEExportApiService_envia_horarios_e_aulas_ao_EduConnect_e_relata_aceitacao_ou_erros()
        {
            AulasDeOutubro();
            // The server accepts only the user and password given here. Disposing it at the end of
            // the using block shuts it down.
            using (var agse = new AgseEduConnectServer(0, "inovar", "segredo"))
            {
                // Definir stores the settings that AGSEExportApiService reads when it is
                // constructed without an explicit AGSEExportApiConfig.
                Definir("AGSE:BaseUrl", agse.ApiUrl);
                Definir("Credenciais:InovarWS_AGSE:UserName", "inovar");
                Definir("Credenciais:InovarWS_AGSE:Password", "segredo");
                var api = new AGSEExportApiService("1001", "InovarAlunos", "2.0");
                Assert.True(api.TestConnectivity().IsValid);

                // Four sends: the year's schedule, a schedule from JSON for the week of 16
                // September, the lessons of the month of 1 October, and an empty lessons list for
                // October.
                Assert.True(api.SendSchedule(2024).IsValid);
                Assert.True(api.SendSchedule(JsonConvert.SerializeObject(new NasaScheduleExportService().Generate(2024)), new DateTime(2024, 9, 16)).IsValid);
                Assert.True(api.SendLessons(new DateTime(2024, 10, 1), 2024).IsValid);
                Assert.True(api.SendLessons(JsonConvert.SerializeObject(new NasaLessonRequest { Lessons = new List<Lesson>() }), 2024, 10).IsValid);
                // Recebidos keeps the sends in order. Each schedule request holds one
                // schoolSchedule, the month has 4 lessons, and the empty request holds 0.
                Assert.Equal(new[] { 1, 1, 4, 0 }, agse.Recebidos.Select(r => r.Recurso == "nasa/lesson-data" ? r.Corpo["lessons"].AsArray().Count : r.Corpo["schoolSchedules"].AsArray().Count));

                // The server refuses this body. BuildErrorMessage turns each field error into a
                // "Required field:" or "Invalid field:" line naming lessons[X].
                var recusa = api.SendLessons("{\"lessons\":[{\"lessonId\":\"X\",\"lessonDuration\":0}]}", 2024, 10);
                Assert.False(recusa.IsValid);
                Assert.StartsWith("Required field: lessons[X].schoolId", AGSEExportacaoService.BuildErrorMessage(recusa));
                Assert.Contains("Invalid field: lessons[X].lessonDuration", AGSEExportacaoService.BuildErrorMessage(recusa));
                // An explicit config overrides the Definir settings. The wrong password yields the
                // Unauthorized message.
                var senhaErrada = new AGSEExportApiService("1001", "InovarAlunos", "2.0", new AGSEExportApiConfig { BaseUrl = agse.ApiUrl, Username = "inovar", Password = "x" });
                Assert.Equal("Unauthorized: username/password", AGSEExportacaoService.BuildErrorMessage(senhaErrada.SendSchedule(2024)));
                // Neither refused request was added to Recebidos, so the count stays at 4.
                Assert.Equal(4, agse.Recebidos.Count);
            }
            // The settings still point at the disposed server, so the connectivity test now fails.
            Assert.False(new AGSEExportApiService("1001", "InovarAlunos", "2.0").TestConnectivity().IsValid);
        }

        [Fact]
        public void Estado_nacional_da_aula_presencas_e_id_da_aula()
        {
            SQL.X(BdItem.Ident, "INSERT INTO D_MotivosSumarioNaoNumerado (Pk_MotivosSumarioNaoNumerado, Descricao, EstadoNacionalAula) VALUES (5, 'Visita de estudo', 'V01')");
            var mapa = new EstadoNacionalAulaMapper();
            // With a reason id, the reason's EstadoNacionalAula is used, and an unknown reason
            // gives "". Without a reason, the two flags select A02, A03 or A01.
            Assert.Equal(new[] { "V01", "", "A02", "A03", "A01" }, new[] { mapa.GetEstadoAula(5, false, false), mapa.GetEstadoAula(9, false, false), mapa.GetEstadoAula(null, true, true), mapa.GetEstadoAula(null, true, false), mapa.GetEstadoAula(null, false, false) });
            // In the three-flag overload, the first flag alone gives P99. Otherwise (true, false)
            // gives N02, and the third flag decides between N01 and P01.
            Assert.Equal(new[] { "P99", "N02", "P01", "N01" }, new[] { mapa.GetEstadoAula(true, false, false), mapa.GetEstadoAula(false, true, false), mapa.GetEstadoAula(false, false, false), mapa.GetEstadoAula(false, false, true) });

            var dia = new DateTime(2024, 10, 7);
            // Student 1 enrolled 30 days before the lesson. Student 2 left on the lesson day.
            // Student 3 has no IGEFE id (see the lambda below). Student 4 enrolled the day after.
            // Student 5 has no dates at all.
            var turno = new[]
            {
                new StudentTurnoRow { FK_Aluno = 1, pk_linhamatricula = 11, DataMatricula = dia.AddDays(-30) },
                new StudentTurnoRow { FK_Aluno = 2, pk_linhamatricula = 12, DataSaida = dia },
                new StudentTurnoRow { FK_Aluno = 3, pk_linhamatricula = 13 },
                new StudentTurnoRow { FK_Aluno = 4, pk_linhamatricula = 14, DataMatricula = dia.AddDays(1) },
                new StudentTurnoRow { FK_Aluno = 5, pk_linhamatricula = 15 }
            };
            var faltas = new Dictionary<int, int> { { 11, 4 }, { 15, 6 } };
            // Only students 1 and 5 remain. Leaving on the lesson day, having no IGEFE id, or
            // enrolling after the lesson each drops a student.
            var presencas = LessonBuilder.Presencas(turno, dia, a => a == 3 ? null : "IG" + a, l => faltas.ContainsKey(l) ? faltas[l] : 0);
            // Type 4 marks student 1 absent, with the mapped type and the justification 14. Type 6
            // leaves student 5 present with no absence fields.
            Assert.Equal(new[] { "IG1#False#" + LessonMappingHelpers.GetTipoFalta(4) + "#14", "IG5#True##" },
                presencas.Select(p => string.Join("#", p.StudentId, p.Present, p.AbsenceType, p.AbsenceJustification)));

            // The lesson id is built from class, subject, date and time combined, and duration:
            // 7A, 410, 20241007_0830 and 50.
            Assert.Equal("7A_410_20241007_0830_50", LessonMappingHelpers.BuildLessonId("7A", "410", LessonMappingHelpers.CombineDateAndTime(dia, "08:30"), 50));
        }

        [Fact]
        public void Substituicao_da_aula_da_o_titular_atribuido_e_o_substituto_temporario()
        {
            SQL.X(BdItem.Ident, "INSERT INTO D_Professor (PK_Professor, Nome, NumeroContribuinte) VALUES (8, 'Rui Dias', '210000008')");
            // With no WHERE clause, every existing teacher assignment now spans the school year
            // and has an assignment date.
            SQL.X(BdItem.Regular, "UPDATE M_OfertaProfessor SET Inicio = '20240912', Fim = '20250620', DataAtribuicao = '20240905'");
            // Teacher 8 replaces assignment row 1 on offer 300 for October, with reason 3 and an
            // assignment date of 30 September.
            SQL.X(BdItem.Regular, "INSERT INTO M_OfertaProfessor (FK_OfertaTurno, FK_Professor, Inicio, Fim, Fk_MotivoSubstituicao, DataAtribuicao, FK_OfertaProfessorSubstituido) VALUES (300, 8, '20241001', '20241031', 3, '20240930', 1)");
            var distribuicao = new LookupDistribuicaoContainer(2024, 0);

            // On a Monday in October, teacher 8's lesson is a substitution. TipoLecionou is 2, the
            // titular is teacher 7 and the temporary teacher is teacher 8.
            var substituida = distribuicao.GetAtribuicaoAula(AppItem.Regular, 8, new DateTime(2024, 10, 14), 10, 500, 0, 0, 1, 0, 0);
            Assert.Equal("True#3#2#7#8", string.Join("#", substituida.Planeado.IsSubstituicao, substituida.Planeado.Motivo, substituida.TipoLecionou, substituida.Titular.IdProfessor, substituida.Temporario.IdProfessor));
            // Both helpers follow the substitution back to the replaced assignment row through
            // GetOfertaProfessorPorId, which gives teacher 7.
            Assert.Equal(7, DocenteAssignmentBuilder.TitularDoHorario(substituida, id => distribuicao.GetOfertaProfessorPorId(AppItem.Regular, id)));
            Assert.Equal(7, LookupDistribuicaoContainer.ResolverTitular(substituida.Planeado.Info, id => distribuicao.GetOfertaProfessorPorId(AppItem.Regular, id)).IdProfessor);

            // BuildAula takes the identity data of both teachers, "600000001" and the approver
            // 123456789. The titular keeps the year's dates, and the temporary teacher gets reason
            // 3, the approver and the October end date.
            var docentes = DocenteAssignmentBuilder.BuildAula(substituida, InovarServices.EnsinoBasico.UtilService.DaIdentProfs(new List<int> { 7, 8 }), "600000001", 123456789);
            Assert.Equal("210000007#2024-09-05#2024-09-12", string.Join("#", docentes.Atribuido.FacultyMemberId, docentes.Atribuido.AssignmentDate, docentes.Atribuido.StartDate));
            Assert.Equal("210000008#3#123456789#2024-09-30#2024-10-31", string.Join("#", docentes.Temporario.FacultyMemberId, docentes.Temporario.ReplacementReasonId, docentes.Temporario.ApproverId, docentes.Temporario.AssignmentDate, docentes.Temporario.EndDate));
            // The lesson is recorded as taught by the substitute's NIF, with type 2.
            Assert.Equal("210000008#2", docentes.NifLecionou + "#" + docentes.TipoLecionou);

            // In November the substitution has ended, so the lesson is an ordinary type-1 lesson
            // of teacher 7 with no temporary teacher.
            var normal = distribuicao.GetAtribuicaoAula(AppItem.Regular, 7, new DateTime(2024, 11, 4), 10, 500, 0, 0, 1, 0, 0);
            Assert.Equal("False#1#7", string.Join("#", normal.Planeado.IsSubstituicao, normal.TipoLecionou, normal.Titular.IdProfessor));
            Assert.Null(normal.Temporario);
            Assert.Equal(7, DocenteAssignmentBuilder.TitularDoHorario(normal, id => distribuicao.GetOfertaProfessorPorId(AppItem.Regular, id)));
        }
    }
}
