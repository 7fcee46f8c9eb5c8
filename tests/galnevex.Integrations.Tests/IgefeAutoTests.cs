/*
 * Tests IGEFERcaAutoExportService against a local licence server that refuses every licence. Each
 * run enables automatic export for school 1 and inserts the RCA data, then checks which
 * precondition stops Executar and whether the licence server was asked. Iniciar is driven through
 * the static PrimeiroTick and Agora hooks. The sending-window and daily-attempt rules are checked
 * directly on EstadoAutomaticaRca.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using galnevex.Integrations.IGEFE.RCA;
using galnevex.Services.Responses;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices.GLOBAL_;
using Servers.Licencas;
using Xunit;

namespace galnevex.Integrations.Tests
{
    /// <summary>The automatic RCA export and the portal's on-request export: both stop at the licence check (the licence server refuses).</summary>
    public class IgefeAutoTests : BaseDados
    {
        // The site's assembly, whose version the export reads.
        private static readonly AssemblyBuilder Site = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("EnsinoBasico") { Version = new Version(3, 21, 4, 31) }, AssemblyBuilderAccess.Run);

        private readonly LicencasServer _licencas = new LicencasServer(0);

        public IgefeAutoTests()
        {
            // Reading the static field forces the dynamic assembly to be defined before any export
            // runs.
            GC.KeepAlive(Site);
            // The export asks this server for the licence, and the server records each request in
            // Pedidos.
            Definir("Licencas:BaseUrl", _licencas.BaseUrl);
            DadosRca.Inserir();
            EscolaService.IGEFE_AtivarExportacaoAutomatica(1, true, "admin", "10.0.0.1");
        }

        private static PedidoExportacaoRca EsteMes()
        {
            // The current month has already begun, so this request passes the date check, unlike
            // January of next year.
            return new PedidoExportacaoRca { Ano = DateTime.Today.Year, Mes = DateTime.Today.Month };
        }

        [Fact]
        public void Executar_valida_o_pedido_e_para_na_licenca_que_o_servidor_recusa()
        {

            // Every earlier check passes, so exactly one licence request is made, carrying school
            // code 1001. The server's refusal becomes the result message.
            Result r = IGEFERcaAutoExportService.Executar(EsteMes(), "10.1.1.1", "https://escola.exemplo.pt/");

            Assert.False(r.Ok);
            Assert.Equal("A escola não tem licença válida.", r.Message);
            Assert.Contains("\"codigoEscola\":\"1001\"", Assert.Single(_licencas.Pedidos));
        }

        [Fact]
        public void Executar_recusa_localhost_bd_anonimizada_e_escola_sem_exportacao_automatica_antes_da_licenca()
        {
            // Each refusal here happens before the licence call, so Pedidos stays empty. At the
            // anonymised step, automatic export is still off, which shows the anonymisation check
            // runs before the active-flag check.
            Assert.Equal("Não é possível enviar a partir de localhost.", IGEFERcaAutoExportService.Executar(EsteMes(), "10.1.1.1", "http://localhost/").Message);
            Assert.Equal("O mês indicado ainda não começou.", IGEFERcaAutoExportService.Executar(new PedidoExportacaoRca { Ano = DateTime.Today.Year + 1, Mes = 1 }, "10.1.1.1", "https://e/").Message);

            EscolaService.IGEFE_AtivarExportacaoAutomatica(1, false, "admin", "10.0.0.1");
            Assert.Equal("A exportação automática IGEFE não está ativa nesta escola.", IGEFERcaAutoExportService.Executar(EsteMes(), "10.1.1.1", "https://e/").Message);

            SQL.X(BdItem.Regular, "INSERT INTO AnonimizacaoBD (Data) VALUES ('20261001')");
            Assert.Equal("Não é possível enviar devido a ter dados anonimizados.", IGEFERcaAutoExportService.Executar(EsteMes(), "10.1.1.1", "https://e/").Message);
            Assert.Empty(_licencas.Pedidos);
        }

        [Fact]
        public void Iniciar_arranca_a_verificacao_que_corre_pelo_HostingEnvironment_e_para_na_licenca()
        {
            // With no initial delay and the clock fixed at Saturday 10:00, the first tick falls
            // inside the sending window.
            IGEFERcaAutoExportService.PrimeiroTick = TimeSpan.Zero;
            IGEFERcaAutoExportService.Agora = () => new DateTime(2026, 12, 12, 10, 0, 0); // a Saturday: in the sending window

            IGEFERcaAutoExportService.Iniciar("https://escola.exemplo.pt/");

            // The tick runs on another thread, so this waits up to 100 × 100 ms, 10 seconds in
            // all, for the licence request.
            for (int i = 0; i < 100 && _licencas.Pedidos.IsEmpty; i++)
                Thread.Sleep(100);
            Assert.Single(_licencas.Pedidos);
            // A licence refusal is expected not to count as one of the day's attempts.
            Assert.Equal(0, IGEFERcaAutoExportService.LerEstado().TentativasNoDia);
        }

        [Fact]
        public void A_janela_de_envio_e_de_noite_e_ao_fim_de_semana_uma_vez_por_dia_com_tres_tentativas()
        {
            // Thursday 18:59 is outside the window and 19:00 is inside. Friday 07:59 is still
            // inside, and on Saturday noon is inside.
            Assert.False(IGEFERcaAutoExportService.HorarioDeEnvio(new DateTime(2026, 12, 10, 18, 59, 0)));
            Assert.True(IGEFERcaAutoExportService.HorarioDeEnvio(new DateTime(2026, 12, 10, 19, 0, 0)));
            Assert.True(IGEFERcaAutoExportService.HorarioDeEnvio(new DateTime(2026, 12, 11, 7, 59, 0)));
            Assert.True(IGEFERcaAutoExportService.HorarioDeEnvio(new DateTime(2026, 12, 12, 12, 0, 0)));

            var agora = new DateTime(2026, 12, 11, 3, 0, 0);
            var estado = new EstadoAutomaticaRca();
            // Three attempts on the same day close the window, and the next day it opens again.
            Assert.True(IGEFERcaAutoExportService.JanelaDevida(estado, agora, 1));
            for (int i = 0; i < 3; i++)
                IGEFERcaAutoExportService.RegistarTentativa(estado, agora);
            Assert.False(IGEFERcaAutoExportService.JanelaDevida(estado, agora, 1));
            Assert.True(IGEFERcaAutoExportService.JanelaDevida(estado, agora.AddDays(1), 1));
            estado.ConclusaoDiaria = new DateTime(2026, 12, 11, 2, 30, 0);
            // Fresh states isolate the completion rule: a completion at 02:30 blocks a 03:00 check
            // that night, while one at 01:00 does not.
            Assert.False(IGEFERcaAutoExportService.JanelaDevida(new EstadoAutomaticaRca { ConclusaoDiaria = estado.ConclusaoDiaria }, agora, 1));
            Assert.True(IGEFERcaAutoExportService.JanelaDevida(new EstadoAutomaticaRca { ConclusaoDiaria = new DateTime(2026, 12, 11, 1, 0, 0) }, agora, 1));
        }

        public override void Dispose()
        {
            // Stops the licence server before the base class deletes the folder.
            _licencas.Dispose();
            base.Dispose();
        }
    }
}
