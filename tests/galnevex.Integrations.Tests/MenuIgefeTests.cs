/*
 * Exercises the IGEFE menu services against seeded databases. It covers loading menu data and
 * export history, reading past reports and files, clearing IGEFE ids, and running exports and
 * validations as background tasks. It also covers the one-at-a-time task runner, the per-student
 * validation rules and the correction service. The constructor resets the task service, seeds
 * identification types, two export rows and three log rows, then sets every student's ID_IGEFE, so
 * each test starts from the same state. Background work is observed by polling
 * IgefeTarefasService.Consultar through Esperar, and Gerado builds a valid generated student that
 * the rule tests then break field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using galnevex.Integrations.IGEFE.Menu;
using galnevex.Integrations.IGEFE.RCA.Models;
using galnevex.Services.Responses;
using InovarMais.Core;
using InovarMais.Core.Shared;
using Xunit;

namespace galnevex.Integrations.Tests
{
    /// <summary>
    /// Inherits from BaseDados; the tests reach the seeded databases through SQL.X for statements
    /// and SQL.Q for queries, each keyed by a BdItem target.
    /// </summary>
    public class MenuIgefeTests : BaseDados
    {
        /// <summary>
        /// Ordinary user with PodeExportar but without EInovar, used where exporting must be
        /// allowed but Inovar-only actions such as LimparIdIgefe must be refused.
        /// </summary>
        private static readonly ContextoUtilizador Secretaria = new ContextoUtilizador
        {
            IdUtilizador = 1, Utilizador = "secretaria", UtilizadorLog = "secretaria", Ip = "127.0.0.1", PodeExportar = true
        };

        /// <summary>
        /// Same rights as Secretaria plus EInovar, the flag that GetDados echoes back and that
        /// LimparIdIgefe requires.
        /// </summary>
        private static readonly ContextoUtilizador Inovar = new ContextoUtilizador
        {
            IdUtilizador = 2, Utilizador = "inovar", UtilizadorLog = "inovar", Ip = "127.0.0.1", PodeExportar = true, EInovar = true
        };

        /// <summary>
        /// Stored as the report of log row 1. It names two students and only 101 carries code 111,
        /// which is why GetDados counts one ProcessosErro111 and LimparIdIgefe clears only 101's
        /// id.
        /// </summary>
        private const string RelatorioMega = "Alunos com erro:\r\n101 - Ana Silva - 111:O valor do campo COD_ALUNO_ME não é válido\r\n202 - Bruno Costa - 205:Sexo inválido";

        /// <summary>
        /// xUnit builds a new instance for every test, so this seeding runs before each one.
        /// </summary>
        public MenuIgefeTests()
        {
            // Reiniciar and Agendar are reached through the type itself and task state outlives a
            // single test, so it is cleared before anything else.
            IgefeTarefasService.Reiniciar();
            // Types 1 and 5 are the ones GetDados later returns; type 2 is seeded too, so the test
            // can see it left out.
            SQL.X(BdItem.Ident, "INSERT INTO TipoIdentificacao (PKTipoIdent, TipoIdent) VALUES (1, 'Bilhete de Identidade'), (2, 'Cédula'), (5, 'Cartão de Cidadão')");
            // Export row 1 is the 2026 entry with code 170000 and row 2 the 2025 one; the log rows
            // below point at these keys.
            SQL.X(BdItem.ADN, "INSERT INTO D_ExportacaoIGEFE (FK_Escola, Ano, CodigoEscolaAgrupamento) VALUES (1, 2026, '170000'), (1, 2025, '160000')");
            // Three log rows: a sent but failed MEGA upload with report and file, an unsent
            // automatic RCA run without file, and a 2025 row that must stay out of the 2026
            // history.
            SQL.X(BdItem.ADN, "INSERT INTO D_ExportacaoIGEFELog (FK_ExportacaoIGEFE, VersaoSoftware, EnviouFicheiro, EnvioComSucesso, RelatorioEnvioFicheiro, NomeFicheiro, Utilizador, Ficheiro, CreatedOn) VALUES "
                + "(1, '1.0', 1, 0, @Rel, 'A2026170000IGEFE.zip', 'secretaria', @Zip, '20261001'), "
                + "(1, '1.0 (RCA - outubro)', 0, 0, NULL, 'A2026170000IGEFE_V25.zip', 'Exportação Automática IGEFE', NULL, '20261102'), "
                + "(2, '0.9', 1, 1, 'ok', 'antigo.zip', 'secretaria', NULL, '20251001')",
                SQL.Parameter("Rel", RelatorioMega), SQL.Parameter("Zip", new byte[] { 80, 75, 3, 4 }));
            // Gives each student an id of 'ME-' plus the process number, e.g. process 202 becomes
            // 'ME-202', so the clearing test can tell which id changed.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET ID_IGEFE = 'ME-' + CONVERT(varchar(10), NumeroProcesso)");
        }

        [Fact]
        public void GetDados_da_o_codigo_da_escola_os_documentos_os_paises_e_o_historico_do_ano()
        {
            // Uses the Inovar user, so EInovar in the result is expected true.
            Result<DadosMenuIgefe> r = IgefeExportacaoService.GetDados(2026, Inovar);

            Assert.True(r.Ok, r.Message);
            DadosMenuIgefe d = r.Value;
            Assert.Equal("170000", d.CodigoEscolaAgrupamento);
            Assert.True(d.EInovar);
            Assert.False(d.BdAnonimizada);
            // Only document types 1 and 5 come back, in that order; type 2 is excluded.
            Assert.Equal(new[] { 1, 5 }, d.TiposDocumento.Select(t => t.Id));
            Assert.Contains(d.Paises, p => p.Id == 620 && p.Sigla == "PT" && p.Nome == "Portuguesa");
            // Only the two 2026 log rows appear; the test expects the later RCA row (created
            // 2026-11-02) ahead of the MEGA one.
            Assert.Equal(2, d.Historico.Count);
            ExportacaoLogItem rca = d.Historico[0], mega = d.Historico[1];
            // The RCA row was seeded with a null file, so TemFicheiro must be false.
            Assert.Equal(("RCA", true, false), (rca.Tipo, rca.Automatica, rca.TemFicheiro));
            // ProcessosErro111 is 1 because only the 101 line of RelatorioMega ends in code 111;
            // the 202 line has 205.
            Assert.Equal(("MEGA", true, true, 1), (mega.Tipo, mega.TemRelatorio, mega.TemFicheiro, mega.ProcessosErro111));
            // A null user context makes GetDados fail with a non-Ok result rather than throw.
            Assert.False(IgefeExportacaoService.GetDados(2026, null).Ok);
        }

        [Fact]
        public void GetRelatorio_e_GetFicheiro_dao_o_relatorio_e_o_zip_de_um_envio_anterior()
        {
            // Log id 1 returns the stored report and bytes unchanged.
            Assert.Equal(RelatorioMega, IgefeExportacaoService.GetRelatorio(1).Value);
            Assert.Equal(new byte[] { 80, 75, 3, 4 }, IgefeExportacaoService.GetFicheiro(1));
            // Log id 2 has a NULL report and file; they come back as an empty string and null
            // respectively.
            Assert.Equal("", IgefeExportacaoService.GetRelatorio(2).Value);
            Assert.Null(IgefeExportacaoService.GetFicheiro(2));
        }

        [Fact]
        public void LimparIdIgefe_limpa_os_ids_dos_alunos_com_erro_111_so_para_a_equipa_Inovar()
        {
            // Secretaria lacks EInovar, so the request is refused.
            Assert.False(IgefeExportacaoService.LimparIdIgefe(1, Secretaria).Ok);
            // Log row 3, the 2025 row whose report is just 'ok', is refused even for the Inovar
            // user.
            Assert.False(IgefeExportacaoService.LimparIdIgefe(3, Inovar).Ok);

            Result<int> r = IgefeExportacaoService.LimparIdIgefe(1, Inovar);

            Assert.True(r.Ok);
            // Value is the number of cleared students: one, since only 101 has code 111.
            Assert.Equal(1, r.Value);
            // The cleared id is stored as an empty string, not NULL, while 202 keeps 'ME-202'.
            Assert.Equal("", SQL.Q(BdItem.Ident, "SELECT ID_IGEFE FROM I_IdentAluno WHERE NumeroProcesso = 101").Rows[0][0]);
            Assert.Equal("ME-202", SQL.Q(BdItem.Ident, "SELECT ID_IGEFE FROM I_IdentAluno WHERE NumeroProcesso = 202").Rows[0][0]);
            // The clearing writes exactly one Logs row with action DeleteIDIGEFE.
            Assert.Equal(1, SQL.Q(BdItem.Regular, "SELECT COUNT(*) FROM Logs WHERE Accao = 'DeleteIDIGEFE'").Rows[0][0]);
        }

        [Fact]
        public void IniciarExportacao_envia_em_segundo_plano_o_MEGA_e_o_RCA_e_Consultar_mostra_o_resultado()
        {
            // Runs a local IGEFE server with the RCA test credentials and disposes it at the end
            // of the block; Recebidos holds the requests it received, grouped by name.
            using (var igefe = new Servers.Igefe.IgefeServer(0, IgefeRcaTests.Utilizador, IgefeRcaTests.Password))
            {
                // Both the direct and the proxy base URLs point at the local server.
                Definir("IGEFE:BaseUrl", igefe.BaseUrl);
                Definir("IGEFEProxy:BaseUrl", igefe.BaseUrl);
                Definir("Credenciais:InovarWS_IGEFE:UserName", IgefeRcaTests.Utilizador);
                Definir("Credenciais:InovarWS_IGEFE:Password", IgefeRcaTests.Password);
                DadosRca.Inserir();
                SQL.X(BdItem.Ident, "UPDATE Escola SET Privada = 1 WHERE PK_Escola = 1");
                // The school code carries surrounding spaces and the request still succeeds; Mes
                // 10 shows up later as the 'outubro' suffix in the RCA log version.
                var pedido = new PedidoExportacao { AnoLetivo = 2026, Mes = 10, CodigoEscola = " 1001 ", VersaoSoftware = "1.0", Alunos = true, MegaAlunos = true, Enviar = true };

                // Returns at once with the task state while the export runs in the background.
                Result<EstadoTarefa> r = IgefeExportacaoService.IniciarExportacao(pedido, Secretaria);

                Assert.True(r.Ok, r.Message);
                // The returned state is an 'Exportar' task for 2026 started by secretaria and
                // still running.
                Assert.Equal(("Exportar", 2026, "secretaria", true), (r.Value.Tipo, r.Value.AnoLetivo, r.Value.Utilizador, r.Value.EmCurso));
                EstadoTarefa fim = Esperar();
                // The export as a whole is reported unsuccessful because one student is refused.
                Assert.False(fim.Sucesso); // o aluno sem documento é recusado pelo IGEFE
                Assert.Contains("202 - Bruno Costa", fim.Mensagem);
                // The message holds a MEGA part and then an RCA part introduced by 'RCA' on its
                // own line.
                Assert.Contains(Environment.NewLine + "RCA" + Environment.NewLine, fim.Mensagem);
                Assert.Equal(2, igefe.Recebidos["registo_aluno"].Count);
                // Skips the three seeded log rows. The run adds a MEGA row with version 1.0 and an
                // RCA row whose version gains the month, e.g. Mes 10 gives '1.0 (RCA - outubro)'.
                Assert.Equal(new object[] { "1.0", "1.0 (RCA - outubro)" }, SQL.Q(BdItem.ADN, "SELECT VersaoSoftware FROM D_ExportacaoIGEFELog ORDER BY PK_ExportacaoIGEFELog").Rows.Cast<System.Data.DataRow>().Skip(3).Select(x => x[0]));
                // After a sent export the school's IGEFE_ExportacaoAutomatica flag reads true.
                Assert.Equal(true, Valor(BdItem.Ident, "SELECT IGEFE_ExportacaoAutomatica FROM Escola WHERE PK_Escola = 1"));

                // só gerar: o ZIP fica nas exportações anteriores
                pedido.Enviar = false;
                // With Enviar false both files are only generated, and the message points the user
                // to past exports to download them.
                IgefeExportacaoService.IniciarExportacao(pedido, Secretaria);
                // Esperar runs twice; once the first call sees the task finished, the second gets
                // the same finished state on its first poll.
                Assert.Equal((true, "MEGA" + Environment.NewLine + "Ficheiro MEGA gerado. Pode descarregá-lo nas exportações anteriores." + Environment.NewLine + Environment.NewLine
                    + "RCA" + Environment.NewLine + "Ficheiro RCA gerado. Pode descarregá-lo nas exportações anteriores."), (Esperar().Sucesso, Esperar().Mensagem));
                // The request count stays at 2, so generating alone sends nothing to IGEFE.
                Assert.Equal(2, igefe.Recebidos["registo_aluno"].Count);
                // Counts the two new unsent rows that keep a file. Seeded row 1 has EnviouFicheiro
                // = 1, the seeded RCA row has no file and the 0.9 row fails the version filter.
                Assert.Equal(2, Valor(BdItem.ADN, "SELECT COUNT(*) FROM D_ExportacaoIGEFELog WHERE EnviouFicheiro = 0 AND Ficheiro IS NOT NULL AND VersaoSoftware LIKE '1.0%'"));
            }
        }

        [Fact]
        public void IniciarExportacao_recusa_pedidos_invalidos()
        {
            // Builds a valid request, applies one change and returns ValidarPedido's message,
            // where null means the request is accepted.
            Func<Action<PedidoExportacao>, ContextoUtilizador, bool, string> erro = (mudar, u, anonimizada) =>
            {
                var p = new PedidoExportacao { AnoLetivo = 2026, Mes = 10, CodigoEscola = "170000", VersaoSoftware = "1.0", MegaAlunos = true, Enviar = true };
                mudar(p);
                return IgefeExportacaoService.ValidarPedido(p, u, anonimizada);
            };

            Assert.Null(erro(p => { }, Secretaria, false));
            // A fresh ContextoUtilizador lacks export permission.
            Assert.Equal("Sem permissão para exportar.", erro(p => { }, new ContextoUtilizador(), false));
            // 2025 is before the first year this menu exports.
            Assert.StartsWith("O menu IGEFE só exporta a partir de 2026", erro(p => p.AnoLetivo = 2025, Secretaria, false));
            Assert.Equal("Código de Escola/Agrupamento inválido.", erro(p => p.CodigoEscola = "0", Secretaria, false));
            Assert.Equal("Versão do software em falta.", erro(p => p.VersaoSoftware = " ", Secretaria, false));
            Assert.Equal("Mês inválido.", erro(p => p.Mes = 13, Secretaria, false));
            // With only MegaAlunos set in the base request, turning it off leaves no file
            // selected.
            Assert.Equal("Não indicou nenhum ficheiro.", erro(p => p.MegaAlunos = false, Secretaria, false));
            // Anonymised data blocks sending, but the next case shows generating without sending
            // is still allowed.
            Assert.Equal("Não é possível enviar devido a ter dados anonimizados.", erro(p => { }, Secretaria, true));
            Assert.Null(erro(p => p.Enviar = false, Secretaria, true));
            Assert.Equal("Pedido inválido.", IgefeExportacaoService.ValidarPedido(null, Secretaria, false));
            // An empty request also fails through IniciarExportacao, so the same checks apply at
            // that entry point.
            Assert.False(IgefeExportacaoService.IniciarExportacao(new PedidoExportacao(), Secretaria).Ok);
        }

        [Fact]
        public void Tarefas_uma_de_cada_vez_a_validacao_igual_junta_se_e_o_erro_fica_no_resultado()
        {
            // The gate holds the first task open until released, so the following calls find a
            // task in progress; the 5-second wait cap keeps a failing test from hanging.
            var solta = new ManualResetEventSlim();
            Result<EstadoTarefa> primeira = IgefeTarefasService.Iniciar("Validar", 2026, "a", () =>
            {
                solta.Wait(5000);
                return new ResultadoTarefa { Sucesso = true, Mensagem = "feito", Validacao = new ValidacaoIgefe { AnoLetivo = 2026 } };
            });

            Assert.True(IgefeTarefasService.Consultar().Value.EmCurso);
            // A second 'Validar' for the same year joins the running task and gets back its Id
            // instead of an error.
            Result<EstadoTarefa> igual = IgefeTarefasService.Iniciar("Validar", 2026, "b", () => null);
            Assert.True(igual.Ok);
            Assert.Equal(primeira.Value.Id, igual.Value.Id);
            // A different kind of task is refused while one runs; the message names the kind, the
            // school year 2026/2027 and who started it.
            Result<EstadoTarefa> outra = IgefeTarefasService.Iniciar("Exportar", 2026, "b", () => null);
            Assert.False(outra.Ok);
            Assert.StartsWith("Já está em curso: validação de 2026/2027, iniciada por a", outra.Message);

            solta.Set();
            EstadoTarefa fim = Esperar();
            // The finished state carries the Validacao object returned by the task's work.
            Assert.Equal((true, "feito", 2026), (fim.Sucesso, fim.Mensagem, fim.Validacao.AnoLetivo));

            // An exception inside the work ends the task with Sucesso false and 'Ocorreu um erro:
            // ' followed by the exception message.
            IgefeTarefasService.Iniciar("Gerar", 2026, "c", () => throw new InvalidOperationException("falhou"));
            Assert.Equal((false, "Ocorreu um erro: falhou"), (Esperar().Sucesso, Esperar().Mensagem));

            // Agendar is the hook that schedules the work; it is saved here and restored in
            // finally so the throwing replacement cannot leak into other tests.
            Action<Action> agendar = IgefeTarefasService.Agendar;
            IgefeTarefasService.Agendar = a => throw new InvalidOperationException("sem alojamento");
            try
            {
                // When scheduling throws, Iniciar returns a retry message and leaves no task
                // marked as running.
                Result<EstadoTarefa> semHost = IgefeTarefasService.Iniciar("Validar", 2027, "d", () => null);
                Assert.Equal("Não foi possível iniciar a validação. Tente novamente.", semHost.Message);
                Assert.False(IgefeTarefasService.Consultar().Value.EmCurso);
            }
            finally
            {
                IgefeTarefasService.Agendar = agendar;
            }
        }

        [Fact]
        public void IniciarValidacao_da_em_segundo_plano_os_erros_gerais_de_turma_e_dos_alunos()
        {
            // A 2025 validation is refused before any RCA data exists.
            Assert.False(IgefeValidacaoService.IniciarValidacao(2025, Secretaria).Ok);
            DadosRca.Inserir();
            // Emptying D_TurmaMISI and setting the approver NIF to '123' triggers the general
            // errors asserted below.
            SQL.X(BdItem.Regular, "DELETE FROM D_TurmaMISI; INSERT INTO D_Configuracao (PK_Configuracao, FK_Escola, SubstituicoesAprovadorNIF) VALUES (1, 1, '123')");

            Assert.True(IgefeValidacaoService.IniciarValidacao(2026, Secretaria).Ok);

            EstadoTarefa fim = Esperar();
            Assert.True(fim.Sucesso, fim.Mensagem);
            ValidacaoIgefe v = fim.Validacao;
            Assert.Equal(2, v.TotalAlunos);
            // General errors come in this order: turmas without ME code, missing timetable slots,
            // then the approver NIF.
            Assert.Equal(new[] { "TurmaSemCodigoME", "SemManchasHorarias", "NifAprovadorSubstituicoes" }, v.Gerais.Select(g => g.Tipo));
            Assert.Equal("7.º B", v.Gerais[0].Turmas.Single().Turma);
            Assert.Contains(TiposErro.SexoAluno, v.Alunos.Select(g => g.Tipo));
            // Student 303 is reported under the document-type group.
            Assert.Equal("303", v.Alunos.Single(g => g.Tipo == TiposErro.TipoDocAluno).Alunos.Single().NumProcesso);
        }

        [Fact]
        public void Montar_junta_os_erros_gerais_e_os_dos_alunos()
        {
            // Student 2 has an empty name and sex 'X', giving the name and sex groups.
            var alunos = new List<AlunoGerado> { Gerado(1, "101", "Ana Silva", "F"), Gerado(2, "202", "", "X") };

            // With a null third argument, an empty approver NIF and no excluded students, the only
            // general error comes from the configuration rule.
            ValidacaoIgefe v = IgefeValidacaoService.Montar(2026, alunos, null,
                RegrasConfiguracao.NifAprovadorSubstituicoes(""), excluidos: new List<AlunoExcluido>());

            Assert.Equal(2, v.TotalAlunos);
            Assert.Equal(new[] { "NifAprovadorSubstituicoes" }, v.Gerais.Select(g => g.Tipo));
            Assert.Equal("Correspondências", v.Gerais[0].Seccao);
            Assert.Equal(new[] { TiposErro.NomeAluno, TiposErro.SexoAluno }, v.Alunos.Select(g => g.Tipo));
            // The group title counts its students, here 1 for the single bad sex.
            Assert.Equal("1 alunos com sexo inválido ou por preencher", v.Alunos[1].Titulo);
        }

        /// <summary>
        /// Runs the student rules and keeps only the error type names; a null exclusion list
        /// becomes an empty one.
        /// </summary>
        private static List<string> Tipos(List<AlunoGerado> alunos, List<AlunoExcluido> excluidos = null)
        {
            return RegrasAlunos.Aplicar(alunos, excluidos ?? new List<AlunoExcluido>()).Select(g => g.Tipo).ToList();
        }

        [Fact]
        public void RegrasAlunos_dados_do_aluno()
        {
            // A student straight from Gerado yields no errors, the baseline the other rule tests
            // break from.
            Assert.Empty(Tipos(new List<AlunoGerado> { Gerado(1, "101", "Ana", "F") }));

            AlunoGerado a = Gerado(1, "101", "Ana", "F");
            // Replaces the document with values that trigger the identity, NIF and NISS groups;
            // the NIF '123' reappears as the value to edit.
            a.Aluno.p_dis[0] = new JS_Aluno.PDi("CAC", "12345671", "0ZZ1", "123", "12345", "", "", "");
            // 31 February does not exist, so the birth date is rejected.
            a.Aluno.dt_nasc = "31-02-2011";
            // A blank street, postal code 0000 and locality 12 give the address, postal code and
            // locality groups.
            a.Aluno.p_mor[0] = new JS_Aluno.PMor("", "PT", " ", "0000", "12", "");
            // Missing nationality and issuing country, with 620 suggested, give the last group.
            a.Contexto.NacionalidadeEmFalta = a.Contexto.PaisEmissorEmFalta = true;
            a.Contexto.IdPaisEmissorSugerido = 620;
            a.Contexto.EmailInvalido = "ana@";
            a.Contexto.CamposNaoEnviados.Add(new CampoNaoEnviado { Alvo = "Aluno", Campo = "SNS", Valor = "000", Motivo = "só zeros" });
            // The excluded student 303 with document type 2 produces the first group, ahead of
            // everything from Ana.
            List<ErroAlunoAgrupado> erros = RegrasAlunos.Aplicar(new List<AlunoGerado> { a }, new List<AlunoExcluido>
            {
                new AlunoExcluido { IdIdentAluno = 3, NumProcesso = "303", Nome = "Carla", App = 1, IdTipoDoc = 2, NumeroDoc = "X1" }
            });

            Assert.Equal(new[] { TiposErro.TipoDocAluno, TiposErro.NidAluno, TiposErro.NifAluno, TiposErro.NissAluno, TiposErro.NascimentoAluno,
                TiposErro.NacionalidadeAluno, TiposErro.MoradaAluno, TiposErro.CodigoPostalAluno, TiposErro.LocalidadeAluno, TiposErro.EmailAluno,
                TiposErro.SnsAlunoNaoEnviado, TiposErro.PaisEmissorAlunoNacionalidade }, erros.Select(g => g.Tipo));
            // Of the email, ID and SNS groups, one is an error and two are warnings.
            Assert.Equal(new[] { false, true, true }, erros.Where(g => g.Tipo.Contains("Email") || g.Tipo.Contains("Nid") || g.Tipo.Contains("Sns")).Select(g => g.Aviso).OrderBy(x => x));
            Correcao nif = erros.Single(g => g.Tipo == TiposErro.NifAluno).Alunos[0].Correcao;
            // The NIF correction edits the NIF of student 1 in App 2 and shows the current value
            // '123'.
            Assert.Equal(("EditarCampo", "NIF", "Aluno", "123", 1, 2), (nif.Acao, nif.Campo, nif.Alvo, nif.ValorAtual, nif.IdAluno, nif.App));
            // The issuing-country group suggests country 620 as the current value.
            Assert.Equal("620", erros.Last().Alunos[0].Correcao.ValorAtual);
            Assert.Equal(("303", 2, "X1"), (erros[0].Alunos[0].NumProcesso, erros[0].Alunos[0].Correcao.TipoDocAtual, erros[0].Alunos[0].Correcao.ValorAtual));
            // The not-sent description joins value and reason as 'value (reason)'.
            Assert.Equal("000 (só zeros)", erros.Single(g => g.Tipo == TiposErro.SnsAlunoNaoEnviado).Alunos[0].Descricao);
        }

        [Fact]
        public void RegrasAlunos_encarregado_de_educacao()
        {
            // IdEE 0 means the student has no guardian, giving AlunoSemEE.
            AlunoGerado semEE = Gerado(1, "101", "Ana", "F");
            semEE.Contexto.IdEE = 0;
            AlunoGerado biSemDigito = Gerado(2, "202", "Bruno", "M");
            // Guardian with a BI number, no birth date and no address list at all; the address
            // being null must still give address errors rather than throw.
            biSemDigito.Aluno.p_ee[0].p_dis_ee[0] = new JS_Aluno.PDisEe("BII", "12345678", "", "123456788", "", "", "", "");
            biSemDigito.Aluno.p_ee[0].dt_nasc_ee = "";
            biSemDigito.Aluno.p_ee[0].p_mor_ee = null;
            AlunoGerado biErrado = Gerado(3, "303", "Carla", "F");
            biErrado.Aluno.p_ee[0].p_dis_ee[0] = new JS_Aluno.PDisEe("BII", "123456781", "", "", "", "", "", "");
            // A distinct IdEE per case keeps these guardians from being matched with each other.
            biErrado.Contexto.IdEE = 13;
            biErrado.Contexto.PaisEmissorEEEmFalta = true;
            AlunoGerado tipoErrado = Gerado(4, "404", "Duarte", "M");
            // A guardian document type of 2 gives TipoDocEE.
            tipoErrado.Contexto.IdTipoDocEE = 2;
            tipoErrado.Contexto.IdEE = 14;

            List<ErroAlunoAgrupado> erros = RegrasAlunos.Aplicar(new List<AlunoGerado> { semEE, biSemDigito, biErrado, tipoErrado }, null);

            Assert.Equal(new[] { TiposErro.AlunoSemEE, TiposErro.TipoDocEE, TiposErro.NifEE, TiposErro.NascimentoEE, TiposErro.MoradaEE,
                TiposErro.CodigoPostalEE, TiposErro.LocalidadeEE, TiposErro.BiEESemDigito, TiposErro.BiEEDigitoErrado, TiposErro.PaisEmissorEENacionalidade },
                erros.Select(g => g.Tipo));
            // The missing-guardian correction opens the enrolment, sending IdMatricula 101 (100 +
            // id 1) and App 2 as JSON.
            Correcao abrir = erros[0].Alunos[0].Correcao;
            Assert.Equal(("Gizmox", "AbrirMatriculaEE", "{\"IdMatricula\":101,\"App\":2}"), (abrir.Acao, abrir.Evento, abrir.Payload));
            // The NIF group's correction targets guardian 10, Maria Silva, the values set by
            // Gerado.
            Assert.Equal(("EE", 10, "Maria Silva"), (erros[2].Alunos[0].Correcao.Alvo, erros[2].Alunos[0].Correcao.IdEE, erros[2].Alunos[0].Correcao.NomeEE));
        }

        [Fact]
        public void RegrasAlunos_documentos_repetidos_entre_alunos_e_EE()
        {
            AlunoGerado ana = Gerado(1, "101", "Ana", "F"), bruno = Gerado(2, "202", "Bruno", "M"), carla = Gerado(3, "303", "Carla", "F");
            // Ana and Bruno share a NIF; Ana and Carla share an SNS number.
            ana.Aluno.p_dis[0].nif = bruno.Aluno.p_dis[0].nif = "245000003";
            ana.Aluno.p_dis[0].sns = carla.Aluno.p_dis[0].sns = "111222333";
            // Carla copies Bruno's identity document number and its check field.
            carla.Aluno.p_dis[0].n_di = bruno.Aluno.p_dis[0].n_di;
            carla.Aluno.p_dis[0].n_di_cd = bruno.Aluno.p_dis[0].n_di_cd;
            // a Carla tem outro EE com o mesmo NIF e, com o mesmo nome, o Bruno tem um CC
            carla.Contexto.IdEE = 20;
            // Bruno's guardian now holds a CC (type 5) while keeping the name Maria Silva used by
            // the other guardians, which gives EETipoDiferente.
            bruno.Contexto.IdTipoDocEE = 5;
            bruno.Aluno.p_ee[0].p_dis_ee[0] = new JS_Aluno.PDisEe("CAC", "12345672", "0ZZ6", "123456789", "", "", "", "");
            bruno.Contexto.IdEE = 30;
            // Carla's guardian, a different IdEE, receives the NIF Ana and Bruno share.
            carla.Aluno.p_ee[0].p_dis_ee[0].nif_ee = "245000003";

            List<ErroAlunoAgrupado> erros = RegrasAlunos.Aplicar(new List<AlunoGerado> { ana, bruno, carla }, null);

            Assert.Equal(new[] { TiposErro.NifAlunoDuplicado, TiposErro.NidAlunoDuplicado, TiposErro.NifEERepetido, TiposErro.EETipoDiferente,
                TiposErro.DocumentoRepetido, TiposErro.SnsRepetido }, erros.Select(g => g.Tipo));
            Assert.Equal(new[] { "101", "202" }, erros[0].Alunos.Select(x => x.NumProcesso));
            Correcao escolher = erros[3].Alunos[0].Correcao;
            Assert.Equal("EscolherDocumento", escolher.Acao);
            // The choose-document correction offers the two document types held under the same
            // guardian name, 1 and 5.
            Assert.Equal(new[] { 1, 5 }, escolher.Opcoes.Select(o => o.IdTipoDoc).OrderBy(x => x));
            ErroAlunoAgrupado repetido = erros[4];
            Assert.Equal(new[] { "101", "202", "303" }, repetido.Alunos.Select(x => x.NumProcesso));
            Assert.Equal("EscolherNome", repetido.Alunos[0].Correcao.Acao);
            // The repeated-document group offers the names of the people involved so the user can
            // pick the right one.
            Assert.Equal(new[] { "Ana", "Bruno", "Maria Silva" }, repetido.Alunos[0].Correcao.Opcoes.Select(o => o.Nome));
            // A repeated SNS is only a warning.
            Assert.True(erros[5].Aviso);
        }

        [Fact]
        public void RegrasAlunos_documento_repetido_por_um_aluno_sem_contexto()
        {
            AlunoGerado ana = Gerado(1, "101", "Ana", "F"), bruno = Gerado(2, "202", "Bruno", "M");
            ana.Aluno.p_dis[0].sns = bruno.Aluno.p_dis[0].sns = "111222333";
            // A student without Contexto is still listed in the group but gets no correction.
            bruno.Contexto = null;

            ErroAlunoAgrupado repetido = RegrasAlunos.Aplicar(new List<AlunoGerado> { ana, bruno }, null).Single(g => g.Tipo == TiposErro.SnsRepetido);

            Assert.Equal(new[] { "101", "202" }, repetido.Alunos.Select(x => x.NumProcesso));
            Assert.Equal("EscolherNome", repetido.Alunos[0].Correcao.Acao);
            Assert.Null(repetido.Alunos[1].Correcao);
        }

        /// <summary>
        /// NumProcesso is idAluno × 101, so student 2 becomes '202', matching the seeded process
        /// numbers; AnoLetivo is fixed at 2024.
        /// </summary>
        private static PedidoCorrecao Pedido(string alvo, string campo, string valor, int idAluno = 1, int idEE = 0, int app = 2)
        {
            return new PedidoCorrecao { Alvo = alvo, Campo = campo, Valor = valor, IdAluno = idAluno, NumProcesso = (idAluno * 101).ToString(), IdEE = idEE, App = app, AnoLetivo = 2024 };
        }

        /// <summary>
        /// Returns the first cell of the first row.
        /// </summary>
        private static object Valor(BdItem bd, string sql)
        {
            return SQL.Q(bd, sql).Rows[0][0];
        }

        [Fact]
        public void Corrigir_grava_o_aluno_com_log_e_o_EE_que_e_o_proprio()
        {
            SQL.X(BdItem.Ident, "INSERT INTO D_Utilizador (PK_Utilizador, Nome) VALUES (1, 'Secretária Escolar')");
            SQL.X(BdItem.Geral, "INSERT INTO T_CODIGOS_POSTAIS (ID, Codigo, CP3, Localidade) VALUES (2, '4710', '456', 'Braga')");
            // Type 9 on guardian 50 marks it as the student himself, so the postal code change is
            // also written to that guardian row.
            SQL.X(BdItem.Regular, "UPDATE D_EncarregadoEducacao SET Tipo = 9 WHERE PK_EncarregadoEducacao = 50");

            Result r = IgefeCorrecaoService.Corrigir(Pedido("Aluno", "CP", "4710 456"), Secretaria);

            Assert.True(r.Ok, r.Message);
            // ModifiedBy joins the name found in D_Utilizador for the user id with the user's IP.
            Assert.Equal((2, "Secretária Escolar (127.0.0.1)"), ((int)Valor(BdItem.Ident, "SELECT ID_Codigo_Postal FROM I_IdentAluno WHERE PK_IdentAluno = 1"),
                (string)Valor(BdItem.Ident, "SELECT ModifiedBy FROM I_IdentAluno WHERE PK_IdentAluno = 1")));
            // LogIdentificacao records the field with old value 1 and new value 2.
            Assert.Equal("ID_Codigo_Postal 1 2", string.Join(" ", SQL.Q(BdItem.Ident, "SELECT Campo, ValorAntigo, ValorNovo FROM LogIdentificacao WHERE FK_Aluno = 1").Rows[0].ItemArray));
            Assert.Equal(1, Valor(BdItem.Regular, "SELECT COUNT(*) FROM Logs WHERE Accao = '6f3c2a1e-9b4d-4c7a-8e5f-1a2b3c4d5e6f'"));
            Assert.Equal(2, Valor(BdItem.Regular, "SELECT FK_CodigoPostal FROM D_EncarregadoEducacao WHERE PK_EncarregadoEducacao = 50"));
        }

        [Fact]
        public void Corrigir_grava_o_EE_na_ficha_e_na_filiacao_e_CorrigirVarios_da_os_que_falharam()
        {
            // Spaces inside and around the NIF are removed before storing.
            Assert.True(IgefeCorrecaoService.Corrigir(Pedido("EE", "NIF", " 123 456 789 ", 1, 50), Secretaria).Ok);
            Assert.Equal("123456789", Valor(BdItem.Regular, "SELECT NIF FROM D_EncarregadoEducacao WHERE PK_EncarregadoEducacao = 50"));
            // The guardian's NIF is also written as the mother's fiscal number on student 1.
            Assert.Equal("123456789", Valor(BdItem.Ident, "SELECT NFiscalMAE FROM I_IdentAluno WHERE PK_IdentAluno = 1"));

            // profissional: o pai do Bruno; o mesmo pedido repetido conta uma vez; o de 2025 não tem matrícula
            var pedidos = new List<PedidoCorrecao> { Pedido("EE", "NOME", "José da Costa", 2, 60, 1), Pedido("EE", "NOME", "José da Costa", 2, 60, 1), null, Pedido("EE", "NOME", "X", 2, 61, 1) };
            Result<List<int>> r = IgefeCorrecaoService.CorrigirVarios(pedidos, Secretaria);

            Assert.True(r.Ok);
            // Value holds positions 2 and 3, the null and the guardian 61 requests.
            Assert.Equal(new[] { 2, 3 }, r.Value);
            // The message counts the repeated pair as a single saved correction and reports only
            // the guardian 61 failure.
            Assert.Equal("1 correção gravada. 1 com erro: 202: Não foi encontrada a matrícula deste encarregado de educação.", r.Message);
            Assert.Equal("José da Costa", Valor(BdItem.Profissional, "SELECT Nome FROM D_EncarregadoEducacao WHERE PK_EncarregadoEducacao = 60"));
            Assert.Equal("José da Costa", Valor(BdItem.Ident, "SELECT Pai FROM I_IdentAluno WHERE PK_IdentAluno = 2"));
            // A batch in which every request fails is not Ok.
            Assert.False(IgefeCorrecaoService.CorrigirVarios(new List<PedidoCorrecao> { pedidos[3] }, Secretaria).Ok);
        }

        [Fact]
        public void Corrigir_grava_o_NIF_de_quem_aprova_as_substituicoes()
        {
            SQL.X(BdItem.Regular, "INSERT INTO D_Configuracao (PK_Configuracao, FK_Escola) VALUES (1, 1)");

            Result r = IgefeCorrecaoService.Corrigir(new PedidoCorrecao { Alvo = "Configuracao", Campo = "NIF", Valor = "123456789" }, Secretaria);
            Assert.True(r.Ok, r.Message);

            // The saved NIF is read back through the same configuration rule used by validation.
            Assert.Equal("123456789", RegrasConfiguracao.LerNifAprovadorSubstituicoes());
        }

        [Fact]
        public void Corrigir_recusa_o_invalido_com_a_sua_mensagem()
        {
            // Gives student 2 the NIF that the next check tries to reuse for student 1.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET NFiscal = '123456789' WHERE PK_IdentAluno = 2");
            Func<PedidoCorrecao, string> erro = p => IgefeCorrecaoService.Corrigir(p, Secretaria).Message;

            Assert.Equal("Sem permissão para corrigir dados no menu IGEFE.", IgefeCorrecaoService.Corrigir(Pedido("Aluno", "NOME", "Ana"), new ContextoUtilizador()).Message);
            Assert.Equal("O NIF já existe no(a) aluno(a) Bruno Costa.", erro(Pedido("Aluno", "NIF", "123456789")));
            Assert.Equal("O código postal 9999-999 não existe na tabela de códigos postais.", erro(Pedido("Aluno", "CP", "9999-999")));
            Assert.Equal("O país escolhido não existe na tabela de nacionalidades.", erro(Pedido("Aluno", "NACIONALIDADE", "999")));
            // 245000002 fails the NIF check.
            Assert.Equal("NIF inválido.", erro(Pedido("Aluno", "NIF", "245000002")));
            Assert.Equal("Código postal inválido (formato 0000-000).", erro(Pedido("Aluno", "CP", "47001")));
            Assert.Equal("A data de nascimento não pode ser no futuro.", erro(Pedido("Aluno", "NASCIMENTO", DateTime.Today.AddDays(1).ToString("dd-MM-yyyy"))));
            Assert.Equal("Tipo de documento não aceite pelo RCA.", erro(Pedido("Aluno", "NID", "123", 1)));
            // SEXO is not an editable guardian field and NOME is not one for Configuracao.
            Assert.Equal("Campo inválido.", erro(Pedido("EE", "SEXO", "M", 1, 50)));
            Assert.Equal("Campo inválido.", erro(new PedidoCorrecao { Alvo = "Configuracao", Campo = "NOME", Valor = "A" }));
            Assert.Equal("Indique o valor.", erro(Pedido("Aluno", "NOME", "  ")));
            // Guardian corrections need the validation year, which this request lacks.
            Assert.Equal("Falta o ano letivo da validação.", erro(new PedidoCorrecao { Alvo = "EE", IdEE = 50, Campo = "NOME", Valor = "A" }));
            Assert.Equal("O EE é o próprio aluno: corrige-se na ficha do aluno.", ProprioNascimento());
            // Normalizar examples: ' 4700 123' becomes '4700-123', the NIF loses spaces, 'ab 12'
            // becomes 'AB12', the name is trimmed and a null email becomes an empty string.
            Assert.Equal(("4700-123", "123456789", "AB12", "Ana", ""), (IgefeCorrecaoService.Normalizar("CP", " 4700 123"), IgefeCorrecaoService.Normalizar("NIF", "123 456 789"),
                IgefeCorrecaoService.Normalizar("NID", "ab 12"), IgefeCorrecaoService.Normalizar("NOME", " Ana "), IgefeCorrecaoService.Normalizar("EMAIL", null)));
        }

        /// <summary>
        /// Makes guardian 50 the student himself and tries to set its birth date; the service sends
        /// that change to the student record.
        /// </summary>
        private static string ProprioNascimento()
        {
            SQL.X(BdItem.Regular, "UPDATE D_EncarregadoEducacao SET Tipo = 9 WHERE PK_EncarregadoEducacao = 50");
            return IgefeCorrecaoService.Corrigir(Pedido("EE", "NASCIMENTO", "01-01-2000", 1, 50), Secretaria).Message;
        }

        [Fact]
        public void Turmas_profissionais_sem_linhas_ganham_as_das_suas_disciplinas_com_horas()
        {
            // All schools are tied to school 1, every curricular offer gets 100 hours and each
            // discipline gets MISI code 123 with parameter P.
            SQL.X(BdItem.Ident, "UPDATE D_EscolasAgrupamento SET FK_Escola = 1");
            SQL.X(BdItem.Profissional, "UPDATE M_OfertaCurricular SET CargaHoraria = 100");
            SQL.X(BdItem.Profissional, "UPDATE C_Disciplina SET Cod_MISI = '123', ParametroDisciplinaMISI = 'P'");
            SQL.X(BdItem.Geral, "INSERT INTO DisciplinasMISI (PK_DisciplinaMISI, Codigo, Disciplina) VALUES (1, '123', 'Programação')");
            // Turma 21 already has a line, so only turma 20 is listed as a professional turma
            // without lines.
            SQL.X(BdItem.Regular, "INSERT INTO D_DisciplinaTurmaMISI (FK_MatrizCurricular, FK_Turma, AppItem) VALUES (999, 21, 1)");
            var misi = new InovarServices.GLOBAL_.MISIService();

            Assert.Equal(new[] { 20 }, CorrespondenciasService.TurmasProfissionalSemLinhas(1, 2024));
            // Creating for turma 20 adds one line with the given ModifiedBy; calling for 21 with
            // an empty list removes its seeded line, leaving exactly one row.
            misi.CriaApagaRegistosTabelaDisciplinasTurmaMISI_Profissional(20, misi.DaListaDisciplinasMISI_Collection().Load().GetList(), "Menu IGEFE - secretaria");
            misi.CriaApagaRegistosTabelaDisciplinasTurmaMISI_Profissional(21, new List<InovarDal.DALMISI.DisciplinasMISI>(), "Menu IGEFE - secretaria");

            Assert.Equal("410 20 123 P True Menu IGEFE - secretaria", string.Join(" ", SQL.Q(BdItem.Regular,
                "SELECT FK_MatrizCurricular, FK_Turma, CodigoMISI, ParametroDisciplinaMISI, ExportarParaMISI, ModifiedBy FROM D_DisciplinaTurmaMISI").Rows[0].ItemArray));
            Assert.Equal(1, Valor(BdItem.Regular, "SELECT COUNT(*) FROM D_DisciplinaTurmaMISI"));
            Assert.Empty(CorrespondenciasService.TurmasProfissionalSemLinhas(1, 2024));
        }

        /// <summary>
        /// Polls every 25 ms up to 200 times, about 5 seconds, returns the first state no longer
        /// running and otherwise throws TimeoutException.
        /// </summary>
        private static EstadoTarefa Esperar()
        {
            for (int i = 0; i < 200; i++)
            {
                EstadoTarefa e = IgefeTarefasService.Consultar().Value;
                if (!e.EmCurso) return e;
                Thread.Sleep(25);
            }
            throw new TimeoutException("A tarefa não terminou.");
        }

        /// <summary>Um aluno como os geradores do RCA o deixam, com documento, morada e EE válidos.</summary>
        internal static AlunoGerado Gerado(int id, string numero, string nome, string sexo)
        {
            // The guardian is Maria Silva with a BI document and a Braga address; tests needing
            // guardian errors overwrite these fields.
            var ee = new JS_Aluno.PEe("Maria Silva", "01-02-1980", "F", "PT", "PT", "", "", "", "",
                new List<JS_Aluno.PDisEe> { new JS_Aluno.PDisEe("BII", "123456789", "", "123456789", "", "", "", "PT") },
                new List<JS_Aluno.PMorEe> { new JS_Aluno.PMorEe("", "PT", "Rua A", "4700", "123", "Braga") }, null, null);
            // The document number is '1234567' plus the id and the next field is picked from a
            // five-item array by id, so only ids 0 to 4 work; e.g. id 2 gives '12345672' and
            // '0ZZ6'.
            var aluno = new JS_Aluno.PAln("", numero, nome, "03-05-2011", sexo, "PT", "PT", "",
                new List<JS_Aluno.PDi> { new JS_Aluno.PDi("CAC", "1234567" + id, new[] { "", "0ZZ7", "0ZZ6", "0ZZ5", "0ZZ4" }[id], "", "", "", "", "PT") },
                new List<JS_Aluno.PEe> { ee },
                new List<JS_Aluno.PMor> { new JS_Aluno.PMor("", "PT", "Rua A", "4700", "123", "Braga") }, null);
            // The context fixes guardian 10, App 2, student type 5, guardian type 1, TipoEE 2 and
            // IdMatricula 100 + id, the values the correction assertions read back.
            return new AlunoGerado
            {
                Aluno = aluno,
                Turma = "5A",
                Contexto = new ContextoAlunoGerado { IdIdentAluno = id, IdEE = 10, App = 2, IdTipoDocAluno = 5, IdTipoDocEE = 1, TipoEE = 2, IdMatricula = 100 + id }
            };
        }
    }
}
