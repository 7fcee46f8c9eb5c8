/*
 * Tests IGEFEAlunosService's RCA export against a local IGEFE server and, for a public school, a
 * local AGSE EduConnect server. Each test inserts the RCA data and calls one entry point. It then
 * checks the returned report, the success flag, the zip's entry names and the resources each
 * server received. The constructor points both the IGEFE and proxy URLs and the credentials at the
 * same server and marks school 1 private, so every file goes to the IGEFE. One test switches the
 * school to public, which routes schedules and lessons to AGSE instead, and log rows are read back
 * from the ADN database.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.IGEFE.RCA;
using galnevex.Integrations.IGEFE.RCA.Models;
using ICSharpCode.SharpZipLib.Zip;
using InovarMais.Core;
using InovarMais.Core.Shared;
using Servers.AGSE;
using Servers.Igefe;
using Xunit;

namespace galnevex.Integrations.Tests
{
    /// <summary>The RCA export as the menu runs it: generate, send and log (IGEFEAlunosService).</summary>
    public class IgefeEnvioTests : BaseDados
    {
        /// <summary>
        /// Accepts the credentials shared with IgefeRcaTests and keeps what it receives in
        /// Recebidos, keyed by resource name.
        /// </summary>
        private readonly IgefeServer _igefe = new IgefeServer(0, IgefeRcaTests.Utilizador, IgefeRcaTests.Password);

        public IgefeEnvioTests()
        {
            Definir("IGEFE:BaseUrl", _igefe.BaseUrl);
            Definir("IGEFEProxy:BaseUrl", _igefe.BaseUrl);
            Definir("Credenciais:InovarWS_IGEFE:UserName", IgefeRcaTests.Utilizador);
            Definir("Credenciais:InovarWS_IGEFE:Password", IgefeRcaTests.Password);
            DadosRca.Inserir();
            // A private school: everything goes to the IGEFE (no AGSE EduConnect).
            SQL.X(BdItem.Ident, "UPDATE Escola SET Privada = 1 WHERE PK_Escola = 1");
        }

        /// <summary>
        /// Returns the entry names in zip order, which the tests compare in sequence.
        /// </summary>
        private static string[] Entradas(byte[] zip)
        {
            using (var ficheiro = new ZipFile(new MemoryStream(zip)))
                return ficheiro.Cast<ZipEntry>().Select(e => e.Name).ToArray();
        }

        /// <summary>
        /// October 2026, in the 2026 year the student exports use.
        /// </summary>
        private static PeriodoAulas Outubro => PeriodoAulas.DoMes(2026, 10);

        [Fact]
        public void EnviarFicheiros_gera_e_envia_regista_o_log_e_relata_o_aluno_recusado()
        {
            // Every file flag is on. The report must name student 202 as refused, and the success
            // flag is expected to be false.
            Tuple<string, bool, byte[]> r = IGEFEAlunosService.EnviarFicheiros(1, DateTime.Now, "1.0", 1001, 2026, "2026-27",
                true, true, true, true, true, true, Outubro, "A20261001IGEFE_V3.zip", "admin", "InovarAlunos 2.0", false, "10.0.0.1", "InovarAlunos 2.0 (RCA - outubro)");

            Assert.Contains("Ficheiro de calendário gerado.", r.Item1);
            Assert.Contains("202 - Bruno Costa", r.Item1);
            Assert.Contains("Ficheiro de matriculas gerado com 1 registos.", r.Item1);
            Assert.False(r.Item2);
            // Calendar, students and enrolments lead the zip, in that order.
            Assert.Equal(new[] { "CalendariosV25.json", "AlunosV25.json", "MatriculasV25.json" }, Entradas(r.Item3).Take(3));
            Assert.Equal(new[] { "calendario", "matriculas", "registo_aluno" }, _igefe.Recebidos.Keys.Intersect(new[] { "calendario", "matriculas", "registo_aluno" }).OrderBy(x => x));
            // One log row holds the report, sent = true, success = false and the exact zip bytes.
            DataTable log = SQL.Q(BdItem.ADN, "SELECT RelatorioEnvioFicheiro, EnviouFicheiro, EnvioComSucesso, Ficheiro, VersaoSoftware FROM D_ExportacaoIGEFELog");
            Assert.Equal(r.Item1, log.Rows[0]["RelatorioEnvioFicheiro"]);
            Assert.Equal((true, false), ((bool)log.Rows[0]["EnviouFicheiro"], (bool)log.Rows[0]["EnvioComSucesso"]));
            Assert.Equal(r.Item3, log.Rows[0]["Ficheiro"]);
        }

        /// <summary>2024: Mathematics of 7.º A on Mondays at 08:30 (Carla Mendes), its sumário of 7 October.</summary>
        private static void HorarioESumarioDeOutubro()
        {
            // A P1DataInicio of 12 September 2024 and the group-500 mapping let shift 300's Monday
            // lesson in 2024 become a schedule line.
            SQL.X(BdItem.Ident, "UPDATE D_AnoLectivo SET P1DataInicio = '20240912' WHERE Ano = 2024; INSERT INTO C_GrupoRecrutamentoDisciplina (IdDisciplina, IdNivel, GrupoRecrutamento) VALUES (500, 3, '500')");
            // Adds the lesson, the enrolment export flags, a sumário on Monday 7 October and the
            // MISI codes for the discipline and for class 7A.
            SQL.X(BdItem.Regular, @"INSERT INTO H_Horario (AnoLectivo, FK_OfertaTurno, DiaSemana, HoraInicio, HoraTermo, Sala) VALUES (2024, 300, 1, '08:30', '09:20', 'S1');
UPDATE M_Turma SET FK_Ano = 7 WHERE PK_Turma = 10; UPDATE M_Matricula SET ExportaAlunoMISI = 1; UPDATE M_LinhaMatricula SET FK_SituacaoMatricula = 1;
INSERT INTO P_ProfessorSumario (FK_OfertaTurno, FK_Turma, FK_Disciplina, DataSumario, FK_Professor, HoraInicio, HoraTermo, Descricao, DataEscrita) VALUES (300, 10, 500, '20241007', 7, '08:30', '09:20', 'Equações', '20241007');
INSERT INTO D_DisciplinaTurmaMISI (FK_MatrizCurricular, FK_Turma, AppItem, Igefe, ExportarParaMISI) VALUES (400, 10, 2, '{""cod_disciplina"":""410""}', 1);
INSERT INTO D_TurmaMISI (FK_Turma, AppItem, CodigoDGEstE) VALUES (10, 2, '7A')");
        }

        [Fact]
        public void EnviarFicheiros_de_uma_escola_privada_manda_os_horarios_e_as_aulas_ao_IGEFE()
        {
            HorarioESumarioDeOutubro();

            // Only the schedule and lesson flags are on, for October 2024.
            Tuple<string, bool, byte[]> r = IGEFEAlunosService.EnviarFicheiros(1, DateTime.Now, "1.0", 1001, 2024, "2024-25",
                false, false, true, false, false, true, PeriodoAulas.DoMes(2024, 10), "A.zip", "admin", "InovarAlunos 2.0");

            Assert.Contains("Ficheiro de horários gerado e enviado com 1 registos.", r.Item1);
            // The lesson count depends on the data, so only a positive number is matched.
            Assert.Matches("Ficheiro de aulas gerado e enviado com [1-9][0-9]* registos.", r.Item1);
            Assert.True(r.Item2, r.Item1);
            // A private school sends both files to the IGEFE, each as one JSON entry.
            Assert.Equal(new[] { "aulas", "horarios" }, _igefe.Recebidos.Keys.OrderBy(x => x));
            Assert.Equal(new[] { "HorariosEscolaV25.json", "AulasEscolaV25.json" }, Entradas(r.Item3));
        }

        [Fact]
        public void EnviarFicheiros_de_uma_escola_publica_manda_os_horarios_e_as_aulas_ao_AGSE_EduConnect()
        {
            // As a public school, its schedules and lessons go to AGSE instead of the IGEFE.
            SQL.X(BdItem.Ident, "UPDATE Escola SET Privada = 0 WHERE PK_Escola = 1");
            HorarioESumarioDeOutubro();
            using (var agse = new AgseEduConnectServer(0, "inovar", "segredo"))
            {
                Definir("AGSE:BaseUrl", agse.ApiUrl);
                Definir("Credenciais:InovarWS_AGSE:UserName", "inovar");
                Definir("Credenciais:InovarWS_AGSE:Password", "segredo");

                Tuple<string, bool, byte[]> r = IGEFEAlunosService.EnviarFicheiros(1, DateTime.Now, "1.0", 1001, 2024, "2024-25",
                    false, false, true, false, false, true, PeriodoAulas.DoMes(2024, 10), "A.zip", "admin", "InovarAlunos 2.0");

                // The number of lessons posted to nasa/lesson-data must match the report.
                int aulas = agse.Recebidos.Single(x => x.Recurso == "nasa/lesson-data").Corpo["lessons"].AsArray().Count;
                Assert.True(aulas > 0);
                Assert.Contains("Ficheiro de aulas gerado e enviado com " + aulas + " registos.", r.Item1);
                // The week range is printed as dd/MM/yyyy by the pt-PT culture BaseDados sets.
                Assert.Contains("Horários - semana de 16/09/2024 a 22/09/2024: 1 de 1 horário enviado com sucesso.", r.Item1);
                Assert.True(r.Item2);
                // Schedules are sent week by week: each rbd/service-distribution request has one
                // zip entry, named with the week's Monday.
                Assert.Contains("HorariosEscolaV25_2024-09-16.json", Entradas(r.Item3));
                Assert.Equal(agse.Recebidos.Count(x => x.Recurso == "rbd/service-distribution"), Entradas(r.Item3).Count(e => e.StartsWith("HorariosEscolaV25_")));
                // Nothing reaches the IGEFE server on this route.
                Assert.Empty(_igefe.Recebidos);
            }
        }

        [Fact]
        public void Sem_resposta_aos_alunos_os_restantes_envios_nao_seguem()
        {
            // Makes the IGEFE server answer registo_aluno with 404.
            lock (_igefe.Indisponiveis)
                _igefe.Indisponiveis.Add("registo_aluno");

            // Enviar returns the structured ResultadoEnvio and hands back the zip through the out
            // parameter, which is discarded here.
            ResultadoEnvio r = IGEFEAlunosService.Enviar(1, DateTime.Now, "1.0", 1001, 2026, "2026-27", true, true, false, true, true, false,
                Outubro, "A.zip", "admin", "InovarAlunos 2.0", false, "127.0.0.1", null, true, false, out byte[] _);

            Assert.Contains("404 - Serviço inexistente", r.Linhas);
            // Once the students get no answer, the assessment instruments are held back and listed
            // as unsent, while calendar and enrolments have already been received.
            Assert.Contains("Não seguiram os instrumentos de avaliação, porque não foi possível exportar os alunos ou as matrículas. Seguem na próxima tentativa.", r.Linhas);
            Assert.Equal(new[] { "os alunos", "os instrumentos de avaliação" }, r.EnviosSemResposta);
            Assert.False(r.Sucesso);
            Assert.Equal(new[] { "calendario", "matriculas" }, _igefe.Recebidos.Keys.OrderBy(x => x));
        }

        [Fact]
        public void GerarZip_da_o_zip_dos_ficheiros_escolhidos_e_GravarLogGeracao_o_seu_registo()
        {
            // Asks for students and calendar only. GerarZip sends nothing.
            byte[] zip = IGEFEAlunosService.GerarZip(1, DateTime.Now, "1.0", 1001, 2026, "2026-27", true, false, false, true, false, Outubro, "admin", "InovarAlunos 2.0");
            // The returned id locates the log row, whose Ficheiro must equal the zip bytes.
            int id = IGEFERcaService.GravarLogGeracao(1, 2026, "1001", "InovarAlunos 2.0", zip, "A.zip", "10.0.0.1", "admin");

            Assert.Equal(new[] { "AlunosV25.json", "CalendariosV25.json" }, Entradas(zip));
            Assert.Equal(zip, SQL.Q(BdItem.ADN, "SELECT Ficheiro FROM D_ExportacaoIGEFELog WHERE PK_ExportacaoIGEFELog = " + id).Rows[0][0]);
            Assert.Empty(_igefe.Recebidos);
        }

        [Fact]
        public void GerarDados_da_alunos_e_matriculas_e_recusa_enquanto_outra_geracao_corre()
        {
            // Two students, one of them excluded.
            Tuple<JS_Aluno, JS_Matricula> dados = IGEFEAlunosService.GerarDados(1, "1.0", 1001, 2026, "InovarAlunos 2.0");
            Assert.Equal(2, dados.Item1.p_alns.Count);
            Assert.Single(dados.Item1.GetExcluidos());

            using (var ocupado = new ManualResetEventSlim())
            using (var libertar = new ManualResetEventSlim())
            {
                // Holds the Geracao lock on another thread. ocupado makes sure the lock is taken
                // before the call, and libertar keeps it held until the exception has been seen.
                var outra = new Thread(() => { lock (IGEFEAlunosService.Geracao) { ocupado.Set(); libertar.Wait(); } });
                outra.Start();
                ocupado.Wait();
                // A concurrent generation throws GeracaoEmCursoException instead of waiting for
                // the lock.
                Assert.Throws<GeracaoEmCursoException>(() => IGEFEAlunosService.GerarDados(1, "1.0", 1001, 2026, "InovarAlunos 2.0"));
                libertar.Set();
                // The thread is joined so the lock is free before Dispose runs.
                outra.Join();
            }
        }

        public override void Dispose()
        {
            // Stops the IGEFE server before the base class deletes the folder.
            _igefe.Dispose();
            base.Dispose();
        }
    }
}
