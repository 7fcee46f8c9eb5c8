/*
 * Tests TML requisitions against a TmlServer: school eligibility, pupil authorisations, one
 * requisition per pupil, request models, requisition logs with Excel export, and the Card4B data
 * of a pupil. The constructor points the API and identity-provider URLs at the server and sets the
 * client and service-account credentials through Credenciais. It also gives the school, pupils and
 * guardians address, document and phone data, and only pupil 1 gets a photo. Turmas reads pupils
 * and their authorisations from one Ensino Básico class and one Profissional class, and the tests
 * send or inspect that list. Dispose stops the server before the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using galnevex.Integrations.Card4B.Service;
using galnevex.Integrations.CartoesEscolares;
using galnevex.Integrations.TML;
using galnevex.Integrations.TML.Models;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using Servers.TML;
using Xunit;

namespace galnevex.Integrations.Tests
{
    /// <summary>TML (Navegante) requisitions against the TML stand-in, and the Card4B request of a pupil.</summary>
    public class TmlTests : BaseDados
    {
        private const string NifEscola = "600079740";
        /// <summary>
        /// These four strings are the client and service-account credentials the server accepts.
        /// Credenciais writes matching settings, and one test passes a different secret to get
        /// invalid_client.
        /// </summary>
        private readonly TmlServer _tml = new TmlServer(0, "inovar", "segredo", "servico", "senha");

        public TmlTests()
        {
            Definir("TML:BaseUrl", _tml.BaseUrl + "api/");
            Definir("TMLIdp:BaseUrl", _tml.BaseUrl + "auth/realms/enterprise/protocol/openid-connect");
            Credenciais("segredo");
            // The school address uses parish 100, while pupils and guardians below live in parish
            // 101. BuildModels therefore shows the school parish and the pupil parish as different
            // values.
            SQL.X(BdItem.Ident, "UPDATE Escola SET Nif = '" + NifEscola + "', NomeImpressao = 'Escola Básica do Exemplo', Morada = 'Rua da Escola', Fk_CodigoPostal = 1, Fk_Concelho = 10, Fk_Freguesia = 100");
            // These rows let the municipality code 10 and the parish codes 100 and 101 resolve to
            // names.
            SQL.X(BdItem.Geral, "INSERT INTO Distritos_MISI VALUES (1, '11', 'Lisboa')");
            SQL.X(BdItem.Geral, "INSERT INTO Concelhos_MISI VALUES (10, '1110', 'Oeiras')");
            SQL.X(BdItem.Geral, "INSERT INTO freguesias_MISI VALUES (100, '111001', 'Oeiras e São Julião'), (101, '111002', 'Carnaxide')");
            // Pupils get document type 6 with a composite number. The TML request sends only
            // 12345678 as a CITIZEN_CARD number, while the Card4B data keeps the whole string.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET Id_TipoDocIdent = 6, OutroDocIdent = '12345678 9 ZZ1', ValidadeDocIdent = '20300101', Telemovel = '910 000 001', Id_Freguesia_Residencia = 101");
            SQL.X(BdItem.Regular, "UPDATE D_EncarregadoEducacao SET Telemovel = '930 000 050', DocIdent = '11111111', IdTipoDoc = 2, FK_Freguesia = 101");
            // In Base64 these three bytes give /9j/, the photo data asserted for pupil 1. Pupil 2
            // has no photo, so its requisition fails.
            SQL.X(BdItem.Ident, "INSERT INTO FotoAluno (FK_Aluno, Foto) VALUES (1, @foto)", SQL.Parameter("foto", new byte[] { 0xFF, 0xD8, 0xFF }));
        }

        private static void Credenciais(string segredo)
        {
            Definir("Credencial:TML_PROD_OAUTH:Key", "inovar");
            Definir("Credencial:TML_PROD_OAUTH:Secret", segredo);
            Definir("Credencial:TML_PROD_SERVICEACCOUNT:Username", "servico");
            Definir("Credencial:TML_PROD_SERVICEACCOUNT:Password", "senha");
        }

        private static List<TMLAluno> Turmas()
        {
            // Class 10 yields pupil 1 and class 20 yields pupil 2, each with its authorisation
            // state and last requisition.
            return Service.GetAlunosEAutorizacoes(2024, new List<DTOTurmas>
            {
                new DTOTurmas { AppItem_ = AppItem.EnsinoBasico, PK_Turma = 10, NomeTurmaComNomeAnoEscolar = "7.º A" },
                new DTOTurmas { AppItem_ = AppItem.Profissional, PK_Turma = 20, NomeTurmaComNomeAnoEscolar = "10.º TI" }
            });
        }

        [Fact]
        public void Escolas_TML_e_autorizacoes_dos_alunos_das_turmas()
        {
            // The school's NIF and NIFs.CymeRix use TML, while 600074617 does not.
            Assert.True(Service.UsaTML(NifEscola));
            Assert.True(Service.UsaTML(InovarServices.NIFs.CymeRix));
            Assert.False(Service.UsaTML("600074617"));

            // Authorising pupils 1 and 2 and then deleting 2 leaves pupil 2 with
            // AutorizacaoRemovida. Saving pupil 2 again restores Autorizado.
            Service.SaveAutorizacoes(2024, new List<int> { 1, 2 }, "admin", "10.0.0.1");
            Service.DeleteAutorizacoes(2024, new List<int> { 2 }, "admin", "10.0.0.1");
            // Pupil 1 gets two requisitions. The asserted UltimaRequisicao is the 1 September one
            // without error, even though the October one is later.
            IdentDataConnection.SaveAll(new[] { new TMLRequisicao { AnoLetivo = 2024, IdAluno = 1, Data = new DateTime(2024, 10, 1), Erro = true },
                new TMLRequisicao { AnoLetivo = 2024, IdAluno = 1, Data = new DateTime(2024, 9, 1) } }, "teste");

            var alunos = Turmas().ToDictionary(x => x.Aluno.IdEntidade);

            Assert.Equal((true, false, "7.º A"), (alunos[1].Autorizado, alunos[1].AutorizacaoRemovida, alunos[1].Aluno.NomeTurma));
            Assert.Equal((false, true, null), (alunos[2].Autorizado, alunos[2].AutorizacaoRemovida, alunos[2].UltimaRequisicao));
            Assert.Equal((new DateTime(2024, 9, 1), false), (alunos[1].UltimaRequisicao.Data, alunos[1].UltimaRequisicao.Erro));
            Service.SaveAutorizacoes(2024, new List<int> { 2 }, "admin", "");
            Assert.True(Turmas().Single(x => x.Aluno.IdEntidade == 2).Autorizado);
            // No requisitions exist for 2023, so the state map is empty.
            Assert.Empty(Service.GetEstadoRequisicaoPorAluno(2023));
        }

        [Fact]
        public void SendAlunos_faz_uma_requisicao_por_aluno_e_guarda_pedido_resposta_ou_erro()
        {
            var alunos = Turmas();

            // Pupil 1 is accepted as REQ-000001, and pupil 2 fails on its missing photo. Both
            // outcomes are saved as TMLRequisicao rows.
            var resultado = ApiService.SendAlunos(NifEscola, 2024, alunos, "admin", "10.0.0.1", null);

            var porAluno = resultado.ResultObject.ToDictionary(x => x.IdAluno);
            Assert.Equal((false, true), (porAluno[1].Erro, porAluno[2].Erro));
            Assert.Contains("\"id\":\"REQ-000001\"", porAluno[1].RespostaJson);
            Assert.Equal("VALIDATION_ERROR - Missing required fields: customer.photo.data", porAluno[2].ErroDescricao);
            var enviado = _tml.Requisicoes["REQ-000001"];
            // The server keeps each sent JSON body by requisition id. The name, NIF, codes and
            // document are read back from it.
            Assert.Equal(("Ana Silva", 245000001, 5934, 12492, "CITIZEN_CARD", "12345678"), ((string)enviado["customer"]["name"], (int)enviado["customer"]["fiscalNumber"],
                (int)enviado["card"]["customerType"], (int)enviado["delivery"]["entityStation"], (string)enviado["customer"]["idDocument"]["type"], (string)enviado["customer"]["idDocument"]["number"]));
            // The internal pupil id is not sent inside customer.
            Assert.Null(enviado["customer"]["idAluno"]);
            var guardados = IdentDataConnection.Select<TMLRequisicao>(x => x.AnoLetivo == 2024);
            Assert.Equal(2, guardados.Count);
            Assert.Equal("admin (10.0.0.1)", guardados[0].CreatedBy);

            // In the TML sheet, column 5 is empty for success and Sim for an error, and the error
            // text goes in column 6.
            using (var livro = new XLWorkbook(ApiService.BuildResultExcel(alunos, resultado.ResultObject)))
            {
                var folha = livro.Worksheet("TML");
                Assert.Equal(("7.º A", "Ana Silva", ""), (folha.Cell(2, 1).GetString(), folha.Cell(2, 4).GetString(), folha.Cell(2, 5).GetString()));
                Assert.Equal(("Sim", "VALIDATION_ERROR - Missing required fields: customer.photo.data"), (folha.Cell(3, 5).GetString(), folha.Cell(3, 6).GetString()));
            }

            // An empty list is refused. With a wrong client secret, the single pupil's result
            // carries the invalid_client error instead of the call throwing.
            Assert.False(ApiService.SendAlunos(NifEscola, 2024, new List<TMLAluno>(), "admin", "", null).IsValid);
            Credenciais("errado");
            var recusado = ApiService.SendAlunos(NifEscola, 2024, alunos.Take(1).ToList(), "admin", "", null).ResultObject.Single();
            Assert.Equal((true, "invalid_client - Invalid client credentials"), (recusado.Erro, recusado.ErroDescricao));
        }

        [Fact]
        public void Depois_de_o_token_expirar_o_cliente_pede_outro()
        {
            // With Validade 1, the send made after 1.1 seconds is rejected as unauthorized. The
            // next send on the same ApiService succeeds, so the client gets a new token after that
            // failure.
            _tml.Validade = 1;
            var ana = Turmas().Where(x => x.Aluno.IdEntidade == 1).Select(x => x.Aluno).ToList();
            using (var servico = new ApiService(NifEscola, "admin", ""))
            {
                Assert.False(servico.Send(2024, ana, null).ResultObject.Single().Erro);
                System.Threading.Thread.Sleep(1100);
                Assert.Equal("unauthorized - Invalid or missing bearer token", servico.Send(2024, ana, null).ResultObject.Single().ErroDescricao);
                Assert.False(servico.Send(2024, ana, null).ResultObject.Single().Erro);
            }
        }

        [Fact]
        public void BuildModels_nomes_documento_morada_foto_e_tipo_de_cartao_da_escola()
        {
            // Pupil 2 loses its NIF, so its model has a null FiscalNumber and a different
            // CustomerType from pupil 1.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET NFiscal = NULL WHERE PK_IdentAluno = 2");
            var alunos = CartaoEscolarDataServiceAlunos.GetAlunos(2024, new List<int> { 1, 2 });

            using (var servico = new ApiService(NifEscola, "admin", ""))
            {
                // Models are keyed by GetIdAluno. CustomerExternalId carries process number 101,
                // and BirthDate uses the yyyy-MM-dd format.
                var modelos = servico.BuildModels(alunos).ToDictionary(x => x.GetIdAluno());

                var ana = modelos[1];
                Assert.Equal(("Ana Silva", "2011-05-03", "F", "910000001", "101"), (ana.Card.CardholderName, ana.Customer.BirthDate, ana.Customer.Gender, ana.Customer.CellPhone, ana.CustomerExternalId));
                // Parish comes from the residence parish 101 set above, and City is the
                // municipality name.
                Assert.Equal(("Carnaxide", "Oeiras", "Braga", "4700-123", "Rua das Flores, 1"), (ana.Customer.Address.Parish, ana.Customer.Address.City, ana.Customer.Address.Locality, ana.Customer.Address.PostalCode, ana.Customer.Address.Street));
                // Guardian document type 2 is sent as PASSPORT, and the phone is sent without
                // spaces.
                Assert.Equal(("Maria Silva", "930000050", "PASSPORT"), (ana.Customer.LegalRepresentative.Name, ana.Customer.LegalRepresentative.Phone, ana.Customer.LegalRepresentative.IdDocument.Type));
                // Institution data uses parish 100 from the school row, not the pupil's parish.
                Assert.Equal(("Escola Básica do Exemplo", "Oeiras e São Julião", "/9j/"), (ana.Institution.Name, ana.Institution.Address.Parish, ana.Customer.Photo.Data));
                // These card type, delivery type and entity values are the ones expected for this
                // school's NIF.
                Assert.Equal(("CARD_NAVEGANTE_V0", "RETRIEVE_ORDER_AT_OER_POST", 13772), (ana.Card.Type, ana.Delivery.Type, ana.Entity));
                Assert.Equal((null, 6346, "Bruno Costa"), (modelos[2].Customer.FiscalNumber, modelos[2].Card.CustomerType, modelos[2].Card.CardholderName));
            }
        }

        [Fact]
        public void Logs_das_requisicoes_num_periodo_em_lista_e_em_excel_e_logs_gerais()
        {
            // The third log falls outside 1 to 2 October. The 2 October log at midnight is
            // returned, so the end date is included.
            Service.SaveLogEnvio(new List<TMLRequisicao>
            {
                new TMLRequisicao { AnoLetivo = 2024, IdAluno = 1, Data = new DateTime(2024, 10, 1, 9, 0, 0), Erro = true, RespostaJson = "{}", ErroDescricao = "VALIDATION_ERROR - foto" },
                new TMLRequisicao { AnoLetivo = 2024, IdAluno = 2, Data = new DateTime(2024, 10, 2), RespostaJson = "{\"id\":\"REQ-1\"}" },
                new TMLRequisicao { AnoLetivo = 2024, IdAluno = 1, Data = new DateTime(2024, 11, 1) }
            });

            var logs = Service.GetLogs(new DateTime(2024, 10, 1), new DateTime(2024, 10, 2));

            Assert.Equal(new[] { ("Ana Silva", 101, true, "VALIDATION_ERROR - foto"), ("Bruno Costa", 202, false, null) }, logs.Select(x => (x.Nome, x.Processo, x.Erro, x.ErroDescricao)));
            using (var livro = new XLWorkbook(Service.GetLogsExcel(new DateTime(2024, 10, 1), new DateTime(2024, 10, 2))))
            {
                // In TML_Logs, column 4 shows Não for the row with an error and Sim for the
                // successful row, and column 5 holds the error text.
                Assert.Equal(("Não", "VALIDATION_ERROR - foto", "Sim"), (livro.Worksheet("TML_Logs").Cell(2, 4).GetString(), livro.Worksheet("TML_Logs").Cell(2, 5).GetString(), livro.Worksheet("TML_Logs").Cell(3, 4).GetString()));
            }
            using (var livro = new XLWorkbook(Service.GetExcelFromLogs(logs.Take(1).ToList())))
            {
                // A header row plus one log ends on row 2.
                Assert.Equal(2, livro.Worksheet("TML_Logs").LastRowUsed().RowNumber());
            }

            // The 9000-character text is stored cut to 8000 characters, and the empty text stores
            // nothing. That leaves one row with "user (ip)" and the Origem value asserted below.
            Service.SaveLogGeral(new string('x', 9000), "admin", "10.0.0.1");
            Service.SaveLogGeral("", "admin", "10.0.0.1");
            var geral = SQL.Q(BdItem.Ident, "SELECT Utilizador, Texto, Origem FROM LogPermanente");
            Assert.Equal(1, geral.Rows.Count);
            Assert.Equal(("admin (10.0.0.1)", 8000, "8CE86EC7-9B91-4551-845B-387E2F2FC396"), ((string)geral.Rows[0]["Utilizador"], ((string)geral.Rows[0]["Texto"]).Length, (string)geral.Rows[0]["Origem"]));
        }

        [Fact]
        public void GetDadosCard4B_da_o_pedido_do_aluno_ou_os_campos_em_falta()
        {
            // A non-numeric id is invalid. Pupil 1 gets no data until year 2024 is made active.
            Assert.False(InovarClientesService.GetDadosCard4B("abc").IsValid);
            Assert.Equal("Não foi possível obter a informação.", InovarClientesService.GetDadosCard4B("1").Message);
            SQL.X(BdItem.Ident, "UPDATE D_AnoLectivo SET Activo = 1 WHERE Ano = 2024");

            var ana = InovarClientesService.GetDadosCard4B("1");

            Assert.True(ana.IsValid, ana.Message);
            var c = ana.ResultObject.Customer;
            // The Card4B document keeps type 6 as text, the full composite number and the expiry
            // as yyyy-MM-dd.
            Assert.Equal(("Ana Silva", 245000001, "6", "12345678 9 ZZ1", "2030-01-01"), (c.Name, c.FiscalNumber, c.IdDocument.Type, c.IdDocument.Number, c.IdDocument.ExpirationDate));
            Assert.Equal(("Oeiras", "Braga", "4700-123"), (c.Address.City, c.Address.Locality, c.Address.PostalCode));

            // With pupil 2's NIF, phones and document expiry cleared, all missing fields appear in
            // one message, including the photo and locality. The partly filled data is still
            // returned.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET NFiscal = NULL, Telemovel = NULL, TELEFONE1 = NULL, ValidadeDocIdent = NULL WHERE PK_IdentAluno = 2");
            var bruno = InovarClientesService.GetDadosCard4B("2");
            Assert.False(bruno.IsValid);
            Assert.Equal("Campos obrigatórios em falta ou inválidos: Foto, Validade do documento, Nº fiscal, Localidade, Telefone/Telemóvel (é obrigatório pelo menos um dos dois).", bruno.Message);
            Assert.Equal("Bruno Costa", bruno.ResultObject.Customer.Name);
            // A pupil with no enrolment gets a message naming the active year 2024.
            SQL.X(BdItem.Ident, "INSERT INTO I_IdentAluno (PK_IdentAluno, NOME) VALUES (30, 'Sem Turma')");
            Assert.Equal("Aluno não matrículado em: 2024.", InovarClientesService.GetDadosCard4B("30").Message);
        }

        public override void Dispose()
        {
            // The server is disposed before base.Dispose.
            _tml.Dispose();
            base.Dispose();
        }
    }
}
