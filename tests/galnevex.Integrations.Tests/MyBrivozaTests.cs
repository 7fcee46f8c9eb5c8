/*
 * Tests the school-card data services and the MyBrivoza card requests against a MyBrivozaServer
 * and an InovarSigeServer, using database rows the tests assume exist, such as pupil 1, guardian
 * 60 and class 10. The constructor points the MyBrivoza and SIGE settings at those servers and
 * gives the school a fixed NIF. It also fills in the document, contact and photo columns that
 * request validation reads. Alunos adds pupils from id 11 onward and returns the DTOs a request
 * carries. The tests cover reading pupils and staff, configuration, batched sending with logs and
 * SIGE updates, log queries, authorisations, SIGE synchronisation and DTO validation. Dispose
 * stops both servers before the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using galnevex.Integrations.CartoesEscolares;
using galnevex.Integrations.MyBrivoza;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.API.SIGEWeb.Client;
using InovarServices.API.SIGEWeb.Models;
using Servers.InovarSIGE;
using Servers.MyBrivoza;
using Xunit;

namespace galnevex.Integrations.Tests
{
    /// <summary>School cards (CartoesEscolares) and MyBrivoza, against the MyBrivoza and InovarSIGE stand-ins.</summary>
    public class MyBrivozaTests : BaseDados
    {
        /// <summary>
        /// The constructor writes this NIF into Escola. UsaMyBrivoza accepts it, while the unknown
        /// NIF 600000001 is refused.
        /// </summary>
        private const string NifEscola = "600074617";
        /// <summary>
        /// The key string matches the Credencial:MYBRIVOZA_AES:Key setting below, and
        /// CreateDefaultConfig is expected to return it as AppKey.
        /// </summary>
        private readonly MyBrivozaServer _myBrivoza = new MyBrivozaServer(0, "chave-escola");
        private readonly InovarSigeServer _sige = new InovarSigeServer(0, "sige-escola");

        public MyBrivozaTests()
        {
            // The base URL is the server's BaseUrl plus Education/. The configuration test expects
            // this exact string as Url, even after SetConfig has been given another URL.
            Definir("MyBrivoza:BaseUrl", _myBrivoza.BaseUrl + "Education/");
            Definir("Credencial:MYBRIVOZA_AES:Key", "chave-escola");
            Definir("InovarSIGE:BaseUrl", _sige.BaseUrl);
            // LigacaoAtivada is set together with a SIGE key that matches the key given to
            // InovarSigeServer. The sync test swaps the key to make the SIGE call fail.
            Definir("InovarSIGE:LigacaoAtivada", "true");
            Definir("Credencial:INOVARSIGE:Key", "sige-escola");
            SQL.X(BdItem.Ident, "UPDATE Escola SET Nif = '" + NifEscola + "'");
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET Id_TipoDocIdent = 5, OutroDocIdent = '12345678', ValidadeDocIdent = '20300101', EmailInstitucional = 'a' + CONVERT(varchar(10), PK_IdentAluno) + '@escola.pt', Telemovel = '91000000' + CONVERT(varchar(10), PK_IdentAluno)");
            // The guardian phone is written with spaces here. GetAlunos is expected to return it
            // as 930000050.
            SQL.X(BdItem.Regular, "UPDATE D_EncarregadoEducacao SET Telemovel = '930 000 050', DocIdent = '11111111', IdTipoDoc = 5");
            // The Profissional guardian uses a different document-type column. The list test reads
            // its value 2 back as IdTipoDocIdent.
            SQL.X(BdItem.Profissional, "UPDATE D_EncarregadoEducacao SET Telemovel = '930000060', DocIdent = '22222222', TipoDocumentoIdentificacao = 2");
            // At this point only pupil 1 has a photo. The Profissional pupil read in the first
            // test has none.
            Foto(BdItem.Ident, "FotoAluno", "FK_Aluno", 1);
        }

        private static void Foto(BdItem bd, string tabela, string coluna, int id)
        {
            // The value starts with the three JPEG start bytes and ends with the id cast to byte,
            // so GetFoto results show their owner (id 7 gives FF D8 FF 07). Only ids up to 255
            // stay distinct.
            SQL.X(bd, "INSERT INTO " + tabela + " (" + coluna + ", Foto) VALUES (@id, @foto)", SQL.Parameter("id", id), SQL.Parameter("foto", new byte[] { 0xFF, 0xD8, 0xFF, (byte)id }));
        }

        /// <summary>Pupils 11.. with photo and documents, the last without photo; their DTOs as the site sends them.</summary>
        private static List<MyBrivozaDTOAlunoSimples> Alunos(int quantos, bool ultimoSemFoto)
        {
            var alunos = new List<MyBrivozaDTOAlunoSimples>();
            // Ids run from 11 to 10 + quantos, so Alunos(6, true) creates pupils 11 to 16.
            for (int id = 11; id < 11 + quantos; id++)
            {
                // Each pupil gets a NIF of 245100000 plus its id and a CC-prefixed document
                // number. The DTO added below carries only the id, process, name and guardian
                // contact. The send test shows that a later change to these rows still affects
                // validation.
                SQL.X(BdItem.Ident, "INSERT INTO I_IdentAluno (PK_IdentAluno, NumeroProcesso, NOME, NFiscal, SEXO, NASCIMENTO, Id_TipoDocIdent, OutroDocIdent, ValidadeDocIdent, EmailInstitucional, Telemovel, RESIDENCIA, ID_Codigo_Postal) " +
                    "VALUES (@id, @id, 'Aluno Do Teste ' + CONVERT(varchar(10), @id), 245100000 + @id, 'F', '20120301', 5, 'CC' + CONVERT(varchar(10), @id), '20300101', 'x@escola.pt', '910000000', 'Rua A', 1)", SQL.Parameter("id", id));
                // Only the last id equals 10 + quantos, so with ultimoSemFoto only that pupil has
                // no photo (pupil 16 for Alunos(6, true)).
                if (!ultimoSemFoto || id < 10 + quantos)
                {
                    Foto(BdItem.Ident, "FotoAluno", "FK_Aluno", id);
                }
                // Every DTO shares one guardian email and phone, and the send test accepts them.
                alunos.Add(new MyBrivozaDTOAlunoSimples { IdEntidade = id, Processo = id, Nome = "Aluno " + id, EE = new CartaoEscolarDadosEE { Email = "ee@casa.pt", Tlf = "930000000" } });
            }
            return alunos;
        }

        private static List<MyBrivozaResultLog> LogsGuardados()
        {
            // Returns the result logs with a positive Id, which the tests treat as the whole log
            // table.
            return IdentDataConnection.Select<MyBrivozaResultLog>(x => x.Id > 0);
        }

        [Fact]
        public void GetAlunos_da_turma_e_da_lista_com_os_encarregados_de_cada_aplicacao()
        {
            // Reads class 10 of the Ensino Básico app. Only pupil 1 is expected, with its
            // guardian's phone stripped of spaces and the document type taken from IdTipoDoc.
            var turma = CartaoEscolarDataServiceAlunos.GetAlunos(AppItem.EnsinoBasico, 10, "7.º A", true);

            var ana = Assert.Single(turma);
            Assert.Equal((1, "Ana Silva", 101, 5, "7.º A", "245000001", true), (ana.IdEntidade, ana.Nome, ana.Processo, ana.NumOrdem, ana.NomeTurma, ana.NIF, ana.TemFoto));
            Assert.Equal(("Maria Silva", "maria@exemplo.pt", "930000050", 5), (ana.EE.Nome, ana.EE.Email, ana.EE.Tlf, ana.EE.IdTipoDocIdent));
            // The Profissional pupil has no photo, because the constructor added one only for
            // pupil 1.
            Assert.False(CartaoEscolarDataServiceAlunos.GetAlunos(AppItem.Profissional, 20, "TI", true).Single().TemFoto);

            // A second, cancelled enrolment in class 10 is added for pupil 2. The list below still
            // reports pupil 2 in class TI, so this row does not replace the active one.
            SQL.X(BdItem.Regular, "INSERT INTO M_Matricula (FK_Aluno, FK_Turma, FK_EncarregadoEducacao, FK_SituacaoDaMatricula) VALUES (2, 10, 50, 7)"); // anulada
            // Id 99 has no data and is left out, so only ids 1 and 2 remain. Here NomeTurma is the
            // short class name A rather than 7.º A.
            var lista = CartaoEscolarDataServiceAlunos.GetAlunos(2024, new List<int> { 1, 2, 99 }).ToDictionary(x => x.IdEntidade);

            Assert.Equal(new[] { 1, 2 }, lista.Keys.OrderBy(x => x));
            Assert.Equal(("A", "Maria Silva", "ana@exemplo.pt"), (lista[1].NomeTurma, lista[1].EE.Nome, lista[1].Email));
            Assert.Equal(("TI", "José Costa", "22222222", 2), (lista[2].NomeTurma, lista[2].EE.Nome, lista[2].EE.DocIdent, lista[2].EE.IdTipoDocIdent));
            // GetHashEE returns guardians keyed by id, here guardian 60 from the Profissional app.
            Assert.Equal("José Costa", CartaoEscolarDataServiceAlunos.GetHashEE(new List<int> { 60 }, AppItem.Profissional)[60].Nome);
        }

        [Fact]
        public void UsaMyBrivoza_e_a_configuracao_com_a_chave_da_escola_e_o_endereco_fixo()
        {
            // With no argument, UsaMyBrivoza checks the school's own NIF. 600085325 is accepted
            // too, while an unknown NIF and the empty string are refused.
            Assert.True(MyBrivozaService.UsaMyBrivoza());
            Assert.True(MyBrivozaService.UsaMyBrivoza("600085325"));
            Assert.False(MyBrivozaService.UsaMyBrivoza("600000001"));
            Assert.False(MyBrivozaService.UsaMyBrivoza(""));

            // No configuration is stored yet. CreateDefaultConfig builds one from the settings:
            // active, the Education URL and the school key.
            Assert.Null(MyBrivozaConfig.GetConfig());
            var config = MyBrivozaConfig.CreateDefaultConfig();
            Assert.Equal((true, _myBrivoza.BaseUrl + "Education/", "chave-escola"), (config.Ativo, config.Url, config.AppKey));

            // SetConfig stores the Ativo flag and the AppKey, but the Url read back stays the
            // configured one, not the address passed in.
            MyBrivozaConfig.SetConfig(false, "http://outro.example/", "nova");
            var lida = MyBrivozaConfig.GetConfig();
            Assert.Equal((false, _myBrivoza.BaseUrl + "Education/", "nova"), (lida.Ativo, lida.Url, lida.AppKey));
        }

        [Fact]
        public void Candidatos_alunos_e_funcionarios_com_MyBrivozaID_ultimo_pedido_autorizacoes_e_foto()
        {
            // Pupil 1 gets an ID, a last request log and a 2024 authorisation with Bicas only.
            // Staff 7 and 8 follow, and only staff 7 has an ID and a photo.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET MyBrivozaID = 'MB1' WHERE PK_IdentAluno = 1");
            // As the asserts read them, EstadoCriacaoCartao 1 becomes Sucesso and 0 becomes
            // Pendente, and TipoEntidade 1 is a pupil while 3 is a teacher.
            IdentDataConnection.SaveAll(new[]
            {
                new MyBrivozaResultLog { IdEntidade = 1, TipoEntidade = 1, TipoPedido = 1, EstadoPedido = 1, EstadoCriacaoCartao = 1, Data = DateTime.Now },
                new MyBrivozaResultLog { IdEntidade = 7, TipoEntidade = 3, TipoPedido = 1, EstadoPedido = 1, EstadoCriacaoCartao = 0, Data = DateTime.Now }
            }, "teste");
            IdentDataConnection.SaveAll(new[] { new MyBrivozaAutorizacao { IdAluno = 1, AnoLetivo = 2024, Bicas = true, Buscas = false } }, "teste");
            // Staff 7 is a teacher (Docente 'S') with full contact and document data. Staff 8 has
            // only a name and numbers and is expected back as a Funcionario.
            SQL.X(BdItem.Pessoal, "INSERT INTO Pessoal (PK_Pessoal, CF, Nome, Numproc, Docente, Activo, Deleted, MyBrivozaID, EmailInstitucional, TelemovelInstitucional, NumeroIdentificacao, Fk_TipoIdentificacao, Data_Val) " +
                "VALUES (7, 210000007, 'Carla Mendes', 70, 'S', 1, 0, 'MB7', 'carla@escola.pt', '+33 1 23', '7777', 1, '20300101'), (8, 210000008, 'Rui Alves', 80, 'N', 1, 0, NULL, NULL, NULL, NULL, NULL, NULL)");
            // Staff 7 has service in 2024 and staff 8 in 2025. GetFuncionarios(2024, 2025) below
            // returns both.
            SQL.X(BdItem.Pessoal, "INSERT INTO PessoalTempoServico (Fk_Pessoal, Ano) VALUES (7, 2024), (8, 2025)");
            // This gives staff 7's Fk_TipoIdentificacao of 1 a matching row, with code 5.
            SQL.X(BdItem.Pessoal, "INSERT INTO Me_TipoIdentificacao (Pk_Me_TipoIdentificacao, Cod) VALUES (1, 5)");
            Foto(BdItem.Pessoal, "FotoPessoal", "FK_Pessoal", 7);

            var ana = MyBrivozaServiceAlunos.GetAlunosTurma(2024, AppItem.EnsinoBasico, 10, "7.º A").Single();
            Assert.Equal(("MB1", EstadoCriacaoCartao.Sucesso, true, false), (ana.MyBrivozaID, ana.EstadoUltimoPedido, ana.Bicas, ana.Buscas));

            var pessoal = MyBrivozaServiceFuncionarios.GetFuncionarios(2024, 2025).OrderBy(x => x.IdEntidade).ToList();
            Assert.Equal(new[] { 7, 8 }, pessoal.Select(x => x.IdEntidade));
            Assert.Equal((CartaoEscolarTipoEntidade.Docente, "MB7", EstadoCriacaoCartao.Pendente, true, "210000007"), (pessoal[0].TipoEntidade, pessoal[0].MyBrivozaID, pessoal[0].EstadoUltimoPedido, pessoal[0].TemFoto, pessoal[0].NIF));
            // Staff 8 has no photo yet still reports Bicas as true.
            Assert.Equal((CartaoEscolarTipoEntidade.Funcionario, false, true), (pessoal[1].TipoEntidade, pessoal[1].TemFoto, pessoal[1].Bicas.Value));

            // The teacher comes back as a DTO that passes the second-copy check, using the
            // contact, document and photo data inserted above.
            var docente = MyBrivozaService.GetUserToSend(2024, CartaoEscolarTipoEntidade.Docente, 7);
            Assert.True(((MyBrivozaDTOAlunoSimples)docente).VerificaValidoComTipoPedido(MyBrivozaApiRequestType.SegundaVia).IsValid);
            // GetUsersToSend takes two school years and a list of pupil ids, and returns both
            // pupils.
            Assert.Equal(new[] { 1, 2 }, MyBrivozaService.GetUsersToSend(2024, 2025, CartaoEscolarTipoEntidade.Aluno, new List<int> { 1, 2 }).Select(x => x.IdEntidade).OrderBy(x => x));
            Assert.Equal(("MB1", true, "MB7", false), (MyBrivozaService.GetMyBrivozaID(CartaoEscolarTipoEntidade.Aluno, 1), MyBrivozaService.TemMyBrivozaID(CartaoEscolarTipoEntidade.Aluno, 1),
                MyBrivozaService.GetMyBrivozaID(CartaoEscolarTipoEntidade.Docente, 7), MyBrivozaService.TemMyBrivozaID(CartaoEscolarTipoEntidade.Funcionario, 8)));
            // Photos come back byte for byte, and the last byte shows the owner written by Foto.
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 7 }, MyBrivozaService.GetFoto(7, CartaoEscolarTipoEntidade.Docente));
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 1 }, MyBrivozaService.GetFoto(1, CartaoEscolarTipoEntidade.Aluno));
        }

        [Fact]
        public void SendInfoAlunos_envia_em_lotes_de_cinco_guarda_ids_e_logs_e_avisa_o_SIGE()
        {
            // Six pupils make one batch of five and one of one. Pupil 16 has no photo and gets
            // document type 9, so it should be refused.
            var alunos = Alunos(6, true);
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET Id_TipoDocIdent = 9 WHERE PK_IdentAluno = 16"); // Outro
            // Only pupil 11 exists on the SIGE server, so pupil 12's SIGE result is Utilizador não
            // encontrado.
            _sige.Utilizadores["11"] = null;
            var progresso = new ProgressReporter();

            var resultado = MyBrivozaApiService.SendInfoAlunos(NifEscola, 2024, 2025, alunos, MyBrivozaApiRequestType.PedirCartao, "admin", "10.0.0.1", progresso);

            Assert.True(resultado.IsValid);
            // Lote records the batch size of each request. The distinct values 5 then 1 show six
            // pupils split into batches of at most five.
            Assert.Equal(new[] { 5, 1 }, _myBrivoza.Pedidos.Select(x => x.Lote).Distinct());
            Assert.Equal(100, progresso.Percentagem);
            var logs = LogsGuardados().ToDictionary(x => x.IdEntidade);
            Assert.Equal(6, logs.Count);
            // The server issues ids from MB000001 onward. State 1 is success, and pupil 11's ID is
            // kept in the log, on the SIGE server and in the database.
            Assert.Equal((1, "MB000001", "Pedido registado com sucesso", "MyBrivozaID atualizado"), (logs[11].EstadoPedido, logs[11].MyBrivozaID, logs[11].EstadoPedidoDescricao, logs[11].ResultadoSige));
            Assert.Equal("Utilizador não encontrado", logs[12].ResultadoSige);
            // Pupil 16 is refused with state 3 and no ID. Its description lists the failing
            // fields, document type and photo.
            Assert.Equal((3, null), (logs[16].EstadoPedido, logs[16].MyBrivozaID));
            Assert.Contains("IdentificationDocument.TypeID, CardPhoto", logs[16].EstadoPedidoDescricao);
            // CreatedBy joins the user and the IP as "user (ip)".
            Assert.Equal("admin (10.0.0.1)", logs[11].CreatedBy);
            Assert.Equal("MB000001", _sige.Utilizadores["11"]);
            Assert.Equal("MB000001", MyBrivozaService.GetMyBrivozaID(CartaoEscolarTipoEntidade.Aluno, 11));
            Assert.Null(MyBrivozaService.GetMyBrivozaID(CartaoEscolarTipoEntidade.Aluno, 16));

            // The MyBrivoza sheet has a header row and then one row per pupil, so six pupils end
            // on row 7. Column 2 holds the process number and column 5 the ID.
            using (var livro = new XLWorkbook(MyBrivozaApiService.BuildResultExcel(alunos, resultado.ResultObject)))
            {
                var folha = livro.Worksheet("MyBrivoza");
                Assert.Equal(("Turma", "Processo"), (folha.Cell(1, 1).GetString(), folha.Cell(1, 2).GetString()));
                Assert.Equal(("11", "Aluno 11", "False", "MB000001"), (folha.Cell(2, 2).GetString(), folha.Cell(2, 3).GetString(), folha.Cell(2, 4).GetString(), folha.Cell(2, 5).GetString()));
                Assert.Equal(7, folha.LastRowUsed().RowNumber());
            }

            // A second-copy request with the same DTOs goes only to pupils 11 to 15, the ones
            // given an ID above. Each result has state 1 and request type 3.
            var segundaVia = MyBrivozaApiService.Pedir2ViaCartoes(NifEscola, 2024, 2025, alunos, "admin", "10.0.0.1", null);

            Assert.Equal(new[] { 11, 12, 13, 14, 15 }, segundaVia.ResultObject.Select(x => x.IdEntidade));
            Assert.All(segundaVia.ResultObject, x => Assert.Equal((1, 3), (x.EstadoPedido, x.TipoPedido)));
        }

        [Fact]
        public void O_envio_so_vai_para_escolas_MyBrivoza_e_pelo_tipo_de_pedido_de_cada_um()
        {
            var alunos = Alunos(2, false);
            // Pupil 12 gets the ID MB9 directly in the database, while pupil 11 has none yet.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET MyBrivozaID = 'MB9' WHERE PK_IdentAluno = 12");

            // A NIF that is not a MyBrivoza school makes the whole call invalid.
            Assert.False(MyBrivozaApiService.SendInfoAlunos("600000001", 2024, 2025, alunos, MyBrivozaApiRequestType.PedirCartao, "admin", "", null).IsValid);
            var pedido = MyBrivozaApiService.SendInfoAlunos(NifEscola, 2024, 2025, alunos, MyBrivozaApiRequestType.PedirCartao, "admin", "", null);
            // Only pupil 11 is sent, because pupil 12 already has an ID. The send gives pupil 11 a
            // server-issued ID.
            Assert.Equal(new[] { 11 }, pedido.ResultObject.Select(x => x.IdEntidade));
            var atualizacao = MyBrivozaApiService.SendInfoAlunos(NifEscola, 2024, 2025, alunos, MyBrivozaApiRequestType.AtualizacaoDados, "admin", "", null);
            var refused = atualizacao.ResultObject.ToDictionary(x => x.IdEntidade);
            // In the data update, pupil 11 (with its issued ID) gets state 1. Pupil 12 (with MB9)
            // is refused with state 3 and a message naming BrivozaID.
            Assert.Equal((1, 3), (refused[11].EstadoPedido, refused[12].EstadoPedido));
            Assert.Contains("BrivozaID", refused[12].EstadoPedidoDescricao);
            // The trailing true forces the request, so pupil 11 is sent again. The server answers
            // with state 1 and the message that the entity already has an active card.
            var forcado = MyBrivozaApiService.SendInfoAlunos(NifEscola, 2024, 2025, alunos, MyBrivozaApiRequestType.PedirCartao, "admin", "", null, true);
            Assert.Equal("Entidade já tem um cartão escolar activo associado.", forcado.ResultObject.Single(x => x.IdEntidade == 11).EstadoPedidoDescricao);
            Assert.Equal(1, forcado.ResultObject.Single(x => x.IdEntidade == 11).EstadoPedido);

            // Nothing answers at this URL in the test. Each result then carries the
            // communication-error message instead of the call throwing.
            Definir("MyBrivoza:BaseUrl", "http://127.0.0.1:9/Education/");
            var semServico = MyBrivozaApiService.SendInfoAlunos(NifEscola, 2024, 2025, alunos, MyBrivozaApiRequestType.PedirCartao, "admin", "", null, true);
            Assert.All(semServico.ResultObject, x => Assert.StartsWith("Não foi possível comunicar com o serviço MyBrivoza", x.EstadoPedidoDescricao));
        }

        [Fact]
        public void Logs_por_entidade_e_por_pedido_com_nomes_de_alunos_e_pessoal_e_estado_dos_cartoes()
        {
            // Staff 7 needs only a name and a process number here. Two logs share request p1, and
            // a third, refused second-copy log belongs to p2.
            SQL.X(BdItem.Pessoal, "INSERT INTO Pessoal (PK_Pessoal, Nome, Numproc, Docente) VALUES (7, 'Carla Mendes', 70, 'S')");
            IdentDataConnection.SaveAll(new[]
            {
                new MyBrivozaResultLog { IdPedido = "p1", IdEntidade = 1, TipoEntidade = 1, TipoPedido = 1, IdPedidoBrivoza = 41, EstadoPedido = 1, Data = DateTime.Now },
                new MyBrivozaResultLog { IdPedido = "p1", IdEntidade = 7, TipoEntidade = 3, TipoPedido = 1, IdPedidoBrivoza = 42, EstadoPedido = 1, Data = DateTime.Now },
                new MyBrivozaResultLog { IdPedido = "p2", IdEntidade = 1, TipoEntidade = 1, TipoPedido = 3, EstadoPedido = 3, EstadoPedidoDescricao = "recusado", Data = DateTime.Now }
            }, "teste");

            var pedido = MyBrivozaLogService.GetLogs("p1");
            // GetLogs joins pupil and staff names to the logs of one request and gives the process
            // number as text.
            Assert.Equal(new[] { ("Ana Silva", "101"), ("Carla Mendes", "70") }, pedido.Select(x => (x.Nome, x.Processo)));
            var ana = MyBrivozaLogService.GetLogsByEntidade(CartaoEscolarTipoEntidade.Aluno, 1);
            // Pupil 1's two logs come back as the card request and then the second copy. GetEstado
            // shows Em curso for the first, and GetErro returns the stored refusal text for the
            // second.
            Assert.Equal(new[] { MyBrivozaApiRequestType.PedirCartao, MyBrivozaApiRequestType.SegundaVia }, ana.Select(x => x.TipoPedido));
            Assert.Equal(("Em curso", "recusado"), (ana[0].GetEstado(), ana[1].GetErro()));

            // Results are matched to logs by IdPedidoBrivoza. Request 41 becomes Sucesso. Request
            // 42, failed with ErroBrivoza 1, becomes Erro, and GetErro shows Fotografia inválida
            // rather than the message sent.
            MyBrivozaService.UpdateLogsCriacaoCartoes(new List<ApiSigeBrivozaCriarCartoesResult>
            {
                new ApiSigeBrivozaCriarCartoesResult { IdPedidoBrivoza = 41, Resultado = new ApiSigeResultado { Ok = true } },
                new ApiSigeBrivozaCriarCartoesResult { IdPedidoBrivoza = 42, Resultado = new ApiSigeResultado { Ok = false, Message = "Foto escura" }, ErroBrivoza = 1 }
            });

            // With no arguments, the latest state of each entity comes back keyed by id. Filtering
            // on pupils with id 7 returns nothing, since 7 is a teacher.
            var estados = MyBrivozaLogService.GetPedidoMaisRecentePorEntidades();
            Assert.Equal((EstadoCriacaoCartao.Sucesso, EstadoCriacaoCartao.Erro), (estados[1], estados[7]));
            var carla = MyBrivozaLogService.GetLogsByEntidade(CartaoEscolarTipoEntidade.Docente, 7).Single();
            Assert.Equal(("Erro", "Fotografia inválida"), (carla.GetEstado(), carla.GetErro()));
            Assert.Empty(MyBrivozaLogService.GetPedidoMaisRecentePorEntidades(new List<CartaoEscolarTipoEntidade> { CartaoEscolarTipoEntidade.Aluno }, new List<int> { 7 }));
        }

        [Fact]
        public void SaveAutorizacao_pede_MyBrivozaID_um_servico_e_os_termos_e_so_uma_ativa_por_ano()
        {
            // Each check below changes one field of this DTO and then restores it, so only that
            // field makes the save fail.
            var dto = new MyBrivozaDTOAutorizacao { IdAluno = 1, AnoLetivo = 2024, Bicas = true, AceitaTermosCondicoes = true, AceitaResponsabilidade = true };
            // An empty DTO gives Dados incorretos. Pupil 1 has no ID yet, so the full DTO gives
            // Não possui registo.
            Assert.Equal("Dados incorretos", MyBrivozaService.SaveAutorizacao(new MyBrivozaDTOAutorizacao(), "ee", "").Message);
            Assert.StartsWith("Não possui registo", MyBrivozaService.SaveAutorizacao(dto, "ee", "").Message);
            // Pupil 1 gets an ID and a birth date 14 years before today plus one day, so it is
            // still 13. Its record later reports CanUsarBicas false, while pupil 2 reports true.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET MyBrivozaID = 'MB1', NASCIMENTO = @nascimento WHERE PK_IdentAluno = 1", SQL.Parameter("nascimento", DateTime.Today.AddYears(-14).AddDays(1)));
            dto.Bicas = false;
            Assert.Equal("É necessário aceitar um dos serviços.", MyBrivozaService.SaveAutorizacao(dto, "ee", "").Message);
            dto.Bicas = true;
            dto.AceitaResponsabilidade = false;
            Assert.Equal("É necessário aceitar os termos e a responsabilidade.", MyBrivozaService.SaveAutorizacao(dto, "ee", "").Message);
            dto.AceitaResponsabilidade = true;

            // The first complete save succeeds. A second save for the same pupil and year is
            // refused with Já tem um registo criado.
            Assert.True(MyBrivozaService.SaveAutorizacao(dto, "ee", "1.2.3.4").IsValid);
            Assert.Equal("Já tem um registo criado.", MyBrivozaService.SaveAutorizacao(dto, "ee", "").Message);

            var ativa = MyBrivozaService.GetRegistoAtivoByAlunoOrEmpty(1, 2024);
            Assert.Equal((true, false, true, false), (ativa.Bicas, ativa.Buscas, ativa.TemMyBrivozaID, ativa.CanUsarBicas));
            Assert.True(MyBrivozaService.GetRegistoAtivoByAlunoOrEmpty(2, 2024).CanUsarBicas);

            // After the delete, GetRegistoAtivoByAlunoOrEmpty returns an empty record with Id 0,
            // and a new save is accepted again.
            MyBrivozaService.DeleteAutorizacaoAtiva(1, 2024, "ee", "");

            Assert.Equal((0, false), (MyBrivozaService.GetRegistoAtivoByAlunoOrEmpty(1, 2024).Id, MyBrivozaService.GetRegistoAtivoByAlunoOrEmpty(1, 2024).Bicas));
            Assert.True(MyBrivozaService.SaveAutorizacao(dto, "ee", "").IsValid);
        }

        [Fact]
        public void Sincronizacao_com_o_SIGE_dos_servicos_e_dos_MyBrivozaID_em_falta()
        {
            // The sync starts from a 2023 authorisation for pupil 1 and two 2024 SIGE rows: one
            // for pupil 1 and one with id x.
            IdentDataConnection.SaveAll(new[] { new MyBrivozaAutorizacao { IdAluno = 1, AnoLetivo = 2023, Bicas = true, Buscas = true } }, "teste");
            _sige.DadosMobi.Add((2024, "1", "MB1", true, false));
            _sige.DadosMobi.Add((2024, "x", "MBX", true, true));

            // The sync sets pupil 1's ID from the SIGE row and creates a 2024 record that reads
            // Buscas true and Bicas false. The 2023 record keeps Bicas true.
            Assert.Equal("Dados sincronizados com sucesso", MyBrivozaService.TryGetDadosMobiBrivoza(2024, "admin", new Brivoza()).Message);

            Assert.Equal("MB1", MyBrivozaService.GetMyBrivozaID(CartaoEscolarTipoEntidade.Aluno, 1));
            var atual = MyBrivozaService.GetRegistoAtivoByAlunoOrEmpty(1, 2024);
            Assert.Equal((true, false), (atual.Buscas, atual.Bicas));
            Assert.True(MyBrivozaService.GetModelsAtivosFromDB(new List<int> { 1 }, 2023).Single().Bicas);
            // 2023 has no SIGE rows, so nothing is updated. A wrong SIGE key makes the call
            // invalid, and the key is restored afterwards.
            Assert.Equal("Sem registos para atualizar", MyBrivozaService.TryGetDadosMobiBrivoza(2023, "admin", new Brivoza()).Message);
            Definir("Credencial:INOVARSIGE:Key", "errada");
            Assert.False(MyBrivozaService.TryGetDadosMobiBrivoza(2024, "admin", new Brivoza()).IsValid);
            Definir("Credencial:INOVARSIGE:Key", "sige-escola");

            // The SIGE server knows user 1 and user 245000007. The pupil log has no SIGE result
            // yet, while the teacher log already says MyBrivozaID atualizado.
            _sige.Utilizadores["1"] = null;
            _sige.Utilizadores["245000007"] = null;
            IdentDataConnection.SaveAll(new[]
            {
                new MyBrivozaResultLog { IdEntidade = 1, NIF = "245000001", TipoEntidade = 1, TipoPedido = 1, EstadoPedido = 1, MyBrivozaID = "MB1", Data = DateTime.Now },
                new MyBrivozaResultLog { IdEntidade = 7, NIF = "245000007", TipoEntidade = 3, TipoPedido = 1, EstadoPedido = 1, MyBrivozaID = "MB7", ResultadoSige = "MyBrivozaID atualizado", Data = DateTime.Now }
            }, "teste");

            // Afterwards SIGE user 1 holds MB1. User 245000007 stays null, and that user's log
            // already carried a SIGE result.
            MyBrivozaService.TryUpdateMyBrivozaIDEmFalta(new Brivoza());

            Assert.Equal(("MB1", null), (_sige.Utilizadores["1"], _sige.Utilizadores["245000007"]));
        }

        [Fact]
        public void Validacao_por_tipo_de_pedido_documento_e_contactos()
        {
            // This pupil has a NIF, a CC document valid until today, an institutional email and a
            // guardian with email and an international-format phone, so it passes a card request.
            var aluno = new MyBrivozaDTOAlunoSimples
            {
                NIF = "245000001", DocIdent = "123", TipoIdent = (int)TipoIdent.CC, ValidadeIdent = DateTime.Today, EmailInstitucional = "a@escola.pt",
                EE = new CartaoEscolarDadosEE { Email = "ee@casa.pt", Tlf = "+33 1 23 45 67 89" }
            };
            Assert.True(aluno.VerificaValidoComTipoPedido(MyBrivozaApiRequestType.PedirCartao).IsValid);
            // Only the last request state changes here. Pendente blocks a new card. Erro gives the
            // photo-error message and, with no ID, also blocks the second copy and the data
            // update.
            aluno.EstadoUltimoPedido = EstadoCriacaoCartao.Pendente;
            Assert.Equal("Tem um pedido de cartão pendente", aluno.VerificaValidoComTipoPedido(MyBrivozaApiRequestType.PedirCartao).Message);
            aluno.EstadoUltimoPedido = EstadoCriacaoCartao.Erro;
            Assert.Equal("Tem um pedido de cartão rejeitado por erro de fotografia", aluno.ValidaPorTipoPedido(MyBrivozaApiRequestType.PedirCartao).Message);
            Assert.False(aluno.ValidaPorTipoPedido(MyBrivozaApiRequestType.SegundaVia).IsValid);
            Assert.False(aluno.ValidaPorTipoPedido(MyBrivozaApiRequestType.AtualizacaoDados).IsValid);
            // With an ID and a successful last request, a data update is allowed, but a new card
            // is refused as already finished.
            aluno.MyBrivozaID = "MB1";
            aluno.EstadoUltimoPedido = EstadoCriacaoCartao.Sucesso;
            Assert.True(aluno.ValidaPorTipoPedido(MyBrivozaApiRequestType.AtualizacaoDados).IsValid);
            Assert.Equal("Tem um pedido de cartão finalizado com sucesso", aluno.ValidaPorTipoPedido(MyBrivozaApiRequestType.PedirCartao).Message);

            // This DTO breaks every rule at once. Validar joins the messages with
            // Environment.NewLine in a fixed order, and the array below checks that order.
            var invalido = new MyBrivozaDTOAlunoSimples { NIF = "123456789", TipoIdent = (int)TipoIdentificacaoEnum.AutorizacaoResidencia, ValidadeIdent = DateTime.Today.AddDays(-1), EmailInstitucional = "sem-arroba", TemFoto = false, EE = new CartaoEscolarDadosEE { Tlf = "12345" } };
            Assert.Equal(new[]
            {
                "O n.º de contribuinte é inválido.", "O número do documento de identificação não está preenchido.", "O tipo de documento de identificação é inválido.",
                "A data de validade do documento de identificação é inválida.", "O email institucional do aluno é inválido.", "O email do encarregado de educação é obrigatório.",
                "O telemóvel do encarregado de educação é inválido.", "A fotografia é obrigatória"
            }, invalido.Validar().Message.Split(Environment.NewLine));
            // For staff, a NIF of 0 counts as missing and the institutional mobile is required.
            // The expected CRLF is swapped for Environment.NewLine so the comparison holds on any
            // platform.
            var funcionario = new MyBrivozaDTOAlunoSimples { TipoEntidade = CartaoEscolarTipoEntidade.Funcionario, NIF = "0", DocIdent = "1", TipoIdent = 2, ValidadeIdent = DateTime.Today, EmailInstitucional = "f@escola.pt" };
            Assert.Equal("O n.º de contribuinte é obrigatório.\r\nO telemóvel institucional é obrigatório.".Replace("\r\n", Environment.NewLine), funcionario.Validar().Message);
            // A default CartaoEscolarEntidadeSimples validates as valid.
            Assert.True(new CartaoEscolarEntidadeSimples().Validar().IsValid);
        }

        public override void Dispose()
        {
            // Both servers are disposed before base.Dispose.
            _myBrivoza.Dispose();
            _sige.Dispose();
            base.Dispose();
        }
    }
}
