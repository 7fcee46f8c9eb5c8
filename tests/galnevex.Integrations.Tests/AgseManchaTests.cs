/*
 * Integration tests for the AGSE schedule-store services. Each test seeds rows through the Gravar
 * and Linha helpers of AgseHorariosTests and calls one service. It then checks either what the
 * service returns or what HorarioBaseManagerService.GetAtuais reads back afterwards. The
 * constructor's edits are applied over the fresh per-test databases that BaseDados builds, so
 * every test starts from the seed plus these changes. Vaga turns a helper line into an unassigned
 * vacancy, which the need, summary and dashboard tests count separately from lines that have a
 * teacher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo;
using galnevex.Integrations.AGSE.Models;
using InovarDal.IdentOrmModel;
using ManchaHoraria = InovarDal.IdentOrmModel.ManchaHoraria;
using GrupoRecrutamentoDisciplina = galnevex.Integrations.AGSE.Models.GrupoRecrutamentoDisciplina;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices.TransferenciaDeServico;
using Xunit;
using static galnevex.Integrations.Tests.AgseHorariosTests;

namespace galnevex.Integrations.Tests
{
    /// <summary>The screens over the schedule store: needs, editing, recruitment groups, summaries, dashboard, lesson state.</summary>
    public class AgseManchaTests : BaseDados
    {
        /// <summary>
        /// Sets up the data the tests below rely on: school 1 becomes active with the acronym EBE,
        /// professor 7 joins recruitment group 500, and professor 8 is added with the tax number
        /// the transfer test reads back as DocenteId. Class 10 moves to year 7, so it shows as 7.º
        /// Ano and 7.º A.
        /// </summary>
        public AgseManchaTests()
        {
            SQL.X(BdItem.Ident, "UPDATE D_EscolasAgrupamento SET Activa = 1, Sigla = 'EBE' WHERE PK_EscolaAgrupamento = 1");
            SQL.X(BdItem.Ident, "UPDATE D_ProfessorGrupo SET IdEnumGrupo = '500' WHERE FK_Professor = 7");
            SQL.X(BdItem.Ident, "INSERT INTO D_Professor (PK_Professor, Nome, NumeroContribuinte) VALUES (8, 'Rui Dias', '210000008')");
            SQL.X(BdItem.Regular, "UPDATE M_Turma SET FK_Ano = 7 WHERE PK_Turma = 10");
        }

        /// <summary>
        /// Builds a professor-8 line and clears its teacher, so the row counts as a need in group
        /// grupoNecessidade. Setting idDia lets two vacancies share one schedule id on different
        /// days.
        /// </summary>
        private static ManchaHoraria Vaga(string idHorario, string grupoNecessidade, string idDia = "2")
        {
            var m = Linha(idHorario, 8, idDia: idDia);
            m.DocenteAtribuido = false;
            m.DocenteId = null;
            m.GrupoNecessidade = grupoNecessidade;
            return m;
        }

        [Fact]
        public void AgseNecessidadesService_totais_linhas_e_mudanca_do_grupo_de_necessidade()
        {
            // Seeds two vacancies of schedule 00001 on days 2 and 3 and one assigned line of
            // 00002. The totals expect them grouped as 1 need, 1 class and 2 tempos: the second
            // day adds to the tempos, not to the needs.
            Gravar(Vaga("2425_1001_500_00001", "G1"), Vaga("2425_1001_500_00001", "G1", "3"), Linha("2425_1001_500_00002", 7));

            var totais = AgseNecessidadesService.GetTotaisPorGrupoRecrutamento(2024).Value.Single();
            Assert.Equal(new object[] { "1001", "Escola Básica do Exemplo", "500", 1, 1, 2 }, new object[] { totais.IdEscola, totais.Escola, totais.Grupo, totais.Necessidades, totais.Turmas, totais.Tempos });

            // The single need row also carries 2 tempos, so both vacancy days collapse into one
            // row.
            var linha = AgseNecessidadesService.GetByPorGrupoRecrutamento(2024, "1001", "500").Value.Single();
            Assert.Equal(new object[] { "A", "Matemática", "7.º Ano", "G1", 2 }, new object[] { linha.Turma, linha.Disciplina, linha.Ano, linha.GrupoNecessidade, linha.Tempos });

            // After the need group changes and is saved, both vacancies are expected to move to a
            // new schedule id, 00003, since 00001 and 00002 are already in use, and to carry G2.
            linha.GrupoNecessidade = "G2";
            Assert.True(AgseNecessidadesService.Save(new List<ManchaHorariaNecessidade> { linha }, "admin", "10.0.0.1").Ok);

            var vagas = HorarioBaseManagerService.GetAtuais(2024).Where(x => !x.DocenteAtribuido).ToList();
            Assert.Equal(2, vagas.Count);
            Assert.All(vagas, v => Assert.Equal("G2#2425_1001_500_00003", v.GrupoNecessidade + "#" + v.IdHorario));
        }

        [Fact]
        public void GrupoRecrutamentoDisciplinaService_configura_grupos_turmas_e_professores()
        {
            // Names level 3 and puts every course on it, so the class and the discipline are
            // listed at level 3 and Ciclo later shows that name.
            SQL.X(BdItem.Ident, "INSERT INTO D_NivelEnsino (PK_NivelEnsino, Designacao) VALUES (3, '3.º Ciclo')");
            SQL.X(BdItem.Regular, "UPDATE C_Curso SET FK_NivelEnsino = 3; UPDATE C_MatrizCurricular SET CargaHorariaSemanal = 4");

            Assert.Contains(GrupoRecrutamentoDisciplinaService.GetGruposRecrutamento().Value, g => g.Name.StartsWith("500"));
            Assert.Contains(GrupoRecrutamentoDisciplinaService.GetTurmas(2024).Value, t => t.IdTurma == 10 && t.NomeTurma == "A" && t.IdNivelEnsino == 3);
            // Only professor 7 is returned for group 500 at level 3, carrying the group 500 that
            // the constructor set.
            var professor = GrupoRecrutamentoDisciplinaService.GetProfessoresTurmas(2024, 500, 3).Value.Single();
            Assert.Equal("Carla Mendes#A", professor.Professor + "#" + professor.Turma);
            Assert.Equal("500", professor.Grupos.Single().Value);

            // Before saving, the discipline is already listed, with a null group.
            var semGrupo = GrupoRecrutamentoDisciplinaService.GetAll(2024).Value.Single();
            Assert.Equal(new object[] { 500, 3, null, "Matemática" }, new object[] { semGrupo.IdDisciplina, semGrupo.IdNivel, semGrupo.GrupoRecrutamento, semGrupo.Disciplina });

            semGrupo.GrupoRecrutamento = "500";
            Assert.True(GrupoRecrutamentoDisciplinaService.Save(new List<GrupoRecrutamentoDisciplina> { semGrupo }, "admin", "10.0.0.1", 2024).Ok);
            var configurado = GrupoRecrutamentoDisciplinaService.GetAll(2024).Value.Single();
            Assert.Equal("500", configurado.GrupoRecrutamento);
            Assert.Equal("3.º Ciclo", configurado.Ciclo);

            // Eliminar clears the group, but the discipline stays listed, back in its null-group
            // state.
            Assert.True(GrupoRecrutamentoDisciplinaService.Eliminar(configurado.Id, 2024, "admin", "10.0.0.1").Ok);
            Assert.Null(GrupoRecrutamentoDisciplinaService.GetAll(2024).Value.Single().GrupoRecrutamento);
        }

        [Fact]
        public void ManchaHorariaEdicaoService_le_grava_e_da_opcoes_e_listas()
        {
            // The discipline-to-group mapping and level 3 on the school years are what let
            // GetOpcoesEvento find class 10 for group 500.
            SQL.X(BdItem.Ident, "INSERT INTO C_GrupoRecrutamentoDisciplina (IdDisciplina, IdNivel, GrupoRecrutamento) VALUES (500, 3, '500')");
            SQL.X(BdItem.Ident, "UPDATE D_NomeAnoEscolar SET FK_NivelEnsino = 3");
            // Seeds two H1 lines for professor 7, on days 2 and 4. linhas keeps the saved rows so
            // their ids can be removed below.
            var linhas = Gravar(Linha("H1", 7, idDia: "2"), Linha("H1", 7, idDia: "4"));

            var mancha = ManchaHorariaEdicaoService.Get("H1", 2024, 2).Value;
            Assert.Equal("Carla Mendes", mancha.DocenteNome);
            Assert.Equal("Escola Básica do Exemplo", mancha.Escola);
            Assert.False(mancha.JaExportada);
            Assert.Equal(2, mancha.Eventos.Count);
            Assert.All(mancha.Eventos, e => Assert.Equal("Matemática#7.º A", e.NomeDisciplina + "#" + e.NomeTurma));

            // Listing the second event's id as removed leaves only the day-2 line among the
            // current rows.
            var pedido = new GuardarManchaHorariaRequest { IdHorario = "H1", AnoLetivo = 2024, AppItem = 2, EventosRemovidosIds = new List<int> { linhas[1].Id } };
            Assert.True(ManchaHorariaEdicaoService.Guardar(pedido, "admin", "10.0.0.1").Ok);
            Assert.Equal(new[] { "2" }, HorarioBaseManagerService.GetAtuais(2024).Select(x => x.IdDia));
            // An unknown schedule id is expected to fail.
            Assert.False(ManchaHorariaEdicaoService.Guardar(new GuardarManchaHorariaRequest { IdHorario = "X", AnoLetivo = 2024 }, "admin", null).Ok);

            // Group 500 yields class 10, discipline 500 and shift 1. Group 110 has no mapping, so
            // it yields nothing.
            var opcao = ManchaHorariaEdicaoService.GetOpcoesEvento(7, 2024, "500", 2).Value.Single();
            Assert.Equal(new object[] { 10, 500, 1 }, new object[] { opcao.FkTurma, opcao.FkDisciplina, opcao.Turno });
            Assert.Empty(ManchaHorariaEdicaoService.GetOpcoesEvento(7, 2024, "110", 2).Value);

            var listas = ManchaHorariaEdicaoService.GetListasAuxiliares().Value;
            Assert.NotEmpty(listas.Motivos);
        }

        [Fact]
        public void HorarioBaseService_e_AgseDashboardService_resumem_os_horarios()
        {
            // H1 has export id 1 and a teacher, H2 is a vacancy, and H3 belongs to professor 8.
            Gravar(Linha("H1", 7, idExportacao: 1), Vaga("H2", "G1"), Linha("H3", 8));

            // Sorted by id, the summary marks only H1 as synchronised. The vacancy shows 'Sem
            // docente atribuído' as its teacher, and every row carries the constructor's EBE
            // acronym.
            var resumo = HorarioBaseService.GetHorariosResumo(2024).Value.OrderBy(x => x.IdHorario).ToList();
            Assert.Equal(new[] { "H1#Carla Mendes#True#EBE", "H2#Sem docente atribuído#False#EBE", "H3#Rui Dias#False#EBE" },
                resumo.Select(x => x.IdHorario + "#" + x.DocenteNome + "#" + x.Sincronizado + "#" + x.SiglaEscola));
            Assert.Equal("Carla Mendes", resumo[0].Docentes.Single(d => d.Atual).Nome);

            // From the same three rows, the dashboard counts 1 exported (H1), 2 filled (H1 and H3)
            // and 1 need (H2).
            var dashboard = AgseDashboardService.GetDashboard(2024).Value;
            Assert.Equal(new[] { 1, 2, 1 }, new[] { dashboard.TotalHorariosExportados, dashboard.TotalHorariosPreenchidos, dashboard.TotalNecessidades });
        }

        [Fact]
        public void AGSE_EstadoAulasService_conta_as_aulas_previstas_e_as_sem_estado_nacional()
        {
            // A Monday. The expected totals, 3 planned lessons over 16 to 30 September and 2 over
            // 16 to 23, show that the end date bounds the count.
            var semana = new DateTime(2024, 9, 16);
            Gravar(Linha("H1", 7, idExportacao: 4, inicio: "2024-09-16", fim: "2024-09-30"), Linha("H2", 8, inicio: "2024-09-16", fim: "2024-09-30", disciplina: 501));
            // Records one accepted weekly send for H1 under export 4, the export id H1's line
            // carries. Afterwards discipline 500 is expected to have no lessons without national
            // state, while 501, never exported, keeps all 3.
            HorarioBaseManagerService.RegistarEnvios(new Dictionary<int, string>(), new List<ManchaHorariaEnvio>
            {
                new ManchaHorariaEnvio { AnoLetivo = 2024, IdHorario = "H1", Semana = semana, Aceite = true }
            }, 4, "admin");

            // Class 10 with no discipline filter: one row per discipline, which the assertion
            // reads in the order 500 then 501.
            var estado = new AGSE_EstadoAulasService().GetByTurma(semana, new DateTime(2024, 9, 30), AppItem.Regular, 10, null);

            Assert.Equal(new[] { "500#3#0", "501#3#3" }, estado.Select(e => e.IdDisciplina + "#" + e.Previstas + "#" + e.SemEstadoNacional));
            Assert.Equal(2, new AGSE_EstadoAulasService().GetByTurma(semana, semana.AddDays(7), AppItem.Regular, 10, 501).Single().Previstas);
            // Class 11 has no lines, so the result is empty.
            Assert.Empty(new AGSE_EstadoAulasService().GetByTurma(semana, semana.AddDays(7), AppItem.Regular, 11, null));
        }

        [Fact]
        public void TransferenciaServico_total_passa_o_horario_ao_substituto_e_parcial_so_a_turma_num_horario_novo()
        {
            // A titular dá Matemática ao 7.º A às segundas e quartas e tem a direção de turma às terças; o ano é gerado do horário.
            SQL.X(BdItem.Ident, "UPDATE D_AnoLectivo SET P1DataInicio = '20240912' WHERE Ano = 2024");
            SQL.X(BdItem.Regular, "UPDATE M_OfertaProfessor SET Inicio = '20240916', Fim = '20250613'");
            // Monday and Wednesday lessons of offer shift 300 (DiaSemana 1 and 3) and a Tuesday
            // role slot (DiaSemana 2) come back from Gerar as IdDia 2, 4 and 3, one more than
            // DiaSemana.
            SQL.X(BdItem.Regular, "INSERT INTO H_Horario (AnoLectivo, FK_OfertaTurno, DiaSemana, HoraInicio, HoraTermo, Sala) VALUES (2024, 300, 1, '08:30', '09:20', 'S1'), (2024, 300, 3, '08:30', '09:20', 'S1')");
            // Non-teaching activity 40 ties professor 7 to class 10 for the year. Its Tuesday slot
            // is the role that stays with the titular after a partial transfer.
            SQL.X(BdItem.Regular, "INSERT INTO P_ProfessorActividadesNaoLectivas (PK_ProfessorActividadeNaoLectiva, FK_Professor, FK_ActividadeNaoLectiva, FK_Turma, AnoLectivo, Inicio, Termo) VALUES (40, 7, 1, 10, 2024, '20240912', '20250620')");
            SQL.X(BdItem.Regular, "INSERT INTO H_Horario (AnoLectivo, FK_ProfessorActividadeNaoLectiva, DiaSemana, HoraInicio, HoraTermo, Sala) VALUES (2024, 40, 2, '10:00', '10:50', 'S2')");
            // Gerar must succeed first, because Ajustar works on the lines it creates.
            Assert.True(ManchaHorariaAnoLetivoService.Gerar(2024, "admin", null).Ok);
            // Professor 8 takes class 10, activity 500, shift 1 from 1 October to 20 December with
            // reason 3. The same request drives both adjustments.
            var servico = new ServicosTransferir
            {
                IDProfessorQueAssumeServico = 8, IDTurma = 10, IDAtividade = 500, NumeroDeTurno = 1, AplicacaoOrigem = AppItem.Regular, IDOfertaProfessor = 1,
                ApartirDe = new DateTime(2024, 10, 1), Ate = new DateTime(2024, 12, 20), DataAtribuicao = new DateTime(2024, 9, 30), Motivo = 3,
                Tipo = PedidoReagendamentoDestino.TipoDeServico.Aula
            };

            // Parcial: só as aulas da oferta passam, num horário novo.
            Assert.True(TransferenciaServicoManchaHorariaService.Ajustar(7, 2024, true, false, new List<ServicosTransferir> { servico }, "admin", "10.0.0.1").Ok);
            // After the partial transfer, 00001 keeps professor 7 with event type 2 on day 3,
            // teacher type 1 and no reason. The two lessons move to a new schedule 00002 for
            // professor 8, with teacher type 2, reason 3 and the transfer's dates.
            Assert.Equal(new[] { "2425_1001_500_00001#7#2#3#210000007#1#", "2425_1001_500_00002#8#1#2#210000008#2#3@2024-10-01@2024-12-20", "2425_1001_500_00002#8#1#4#210000008#2#3@2024-10-01@2024-12-20" },
                HorarioBaseManagerService.GetAtuais(2024).OrderBy(x => x.FK_Professor).ThenBy(x => x.IdDia)
                    .Select(x => string.Join("#", x.IdHorario, x.FK_Professor, x.TipoEvento, x.IdDia, x.DocenteId, x.DocenteTipo, x.DocenteSubIdMotivo) + (x.FK_Professor == 8 ? "@" + x.EventoDocenteInicio + "@" + x.EventoDocenteFim : "")));

            // Total: o que resta do docente (o cargo) passa ao substituto, no mesmo horário.
            Assert.True(TransferenciaServicoManchaHorariaService.Ajustar(7, 2024, false, true, new List<ServicosTransferir> { servico }, "admin", "10.0.0.1").Ok);
            // After the total transfer, the role line stays in 00001 but now names professor 8,
            // his tax number and the same date range.
            var cargo = HorarioBaseManagerService.GetAtuais(2024).Single(x => x.IdHorario == "2425_1001_500_00001");
            Assert.Equal("8#210000008#2024-10-01#2024-12-20", string.Join("#", cargo.FK_Professor, cargo.DocenteId, cargo.EventoDocenteInicio, cargo.EventoDocenteFim));
            // An empty service list still succeeds.
            Assert.True(TransferenciaServicoManchaHorariaService.Ajustar(7, 2024, false, true, new List<ServicosTransferir>(), "admin", null).Ok);
        }
    }
}
