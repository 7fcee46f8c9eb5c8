using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using galnevex.Integrations.IGEFE.RCA;
using galnevex.Integrations.IGEFE.RCA.Common;
using galnevex.Integrations.IGEFE.RCA.Exportacao;
using galnevex.Integrations.IGEFE.RCA.Models;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices.GLOBAL_;
using Servers.Igefe;
using Servers.Smtp;
using Xunit;

namespace galnevex.Integrations.Tests
{
    public class IgefeRcaTests : BaseDados
    {
        internal const string Utilizador = "<IGEFE_USERNAME>";
        internal const string Password = "<IGEFE_PASSWORD>";
        internal const int Ano = 2026;

        private readonly IgefeServer _igefe = new IgefeServer(0, Utilizador, Password, "[{\"cod_disciplina\":\"UFCD0349\",\"des_disciplina\":\"Ambiente\"}]");

        public IgefeRcaTests()
        {
            Definir("IGEFE:BaseUrl", _igefe.BaseUrl);
            Definir("Credenciais:InovarWS_IGEFE:UserName", Utilizador);
            Definir("Credenciais:InovarWS_IGEFE:Password", Password);
            DadosRca.Inserir();
        }

        internal static ContextoExportacao Contexto()
        {
            return ContextoExportacao.Criar(1, "1.0", 1001, Ano, "InovarAlunos 2.0");
        }

        private static string Valor(BdItem bd, string sql)
        {
            DataTable dt = SQL.Q(bd, sql);
            return dt.Rows.Count == 0 || dt.Rows[0].IsNull(0) ? null : Convert.ToString(dt.Rows[0][0]);
        }

        [Fact]
        public void SendNewStudents_regista_os_alunos_novos_e_guarda_os_codigos_que_o_IGEFE_da()
        {
            JS_Aluno alunos = new ExpAluno(Contexto()).Generate().Item1;

            PreExportacao.Resultado resultado = PreExportacao.SendNewStudents(alunos, false);

            string codigo = _igefe.CodigosAlunos["101"];
            Assert.Equal(codigo, Valor(BdItem.Ident, "SELECT ID_IGEFE FROM I_IdentAluno WHERE NumeroProcesso = 101"));
            Assert.Equal(new[] { codigo }, resultado.Alunos.p_alns.Select(x => x.cod_al_me));
            Assert.Contains(resultado.Erros, e => e.StartsWith("202 - Bruno Costa") && e.Contains("sexo"));
            Assert.Null(Valor(BdItem.Ident, "SELECT ID_IGEFE FROM I_IdentAluno WHERE NumeroProcesso = 202"));
            Assert.Equal("", resultado.ErroNoTry);
        }

        [Fact]
        public void SendNewStudents_sem_credenciais_validas_devolve_a_mensagem_de_erro_do_IGEFE()
        {
            Definir("IGEFE:BaseUrl", new IgefeServer(0, "outro", "outra").BaseUrl);
            JS_Aluno alunos = new ExpAluno(Contexto()).Generate().Item1;

            PreExportacao.Resultado resultado = PreExportacao.SendNewStudents(alunos, false);

            Assert.Equal("401 - Credenciais inválidas", resultado.ErroNoTry);
            Assert.Empty(resultado.Alunos.p_alns);
        }

        [Fact]
        public void UsaEduConnect_so_para_escolas_publicas()
        {
            Assert.True(IGEFERcaService.UsaEduConnect("1001"));

            SQL.X(BdItem.Ident, "UPDATE Escola SET Privada = 1 WHERE CodigoEscola = '1001'");

            Assert.False(IGEFERcaService.UsaEduConnect("1001"));
        }

        [Fact]
        public void GravarLogGeracao_guarda_o_zip_num_registo_da_exportacao_do_ano()
        {
            int primeiro = IGEFERcaService.GravarLogGeracao(1, Ano, "1001", "InovarAlunos 2.0", new byte[] { 1, 2 }, "A.zip", "10.0.0.1", "admin");
            int segundo = IGEFERcaService.GravarLogGeracao(1, Ano, "1001", "InovarAlunos 2.0", new byte[] { 3 }, "B.zip", "10.0.0.1", "admin");

            Assert.NotEqual(primeiro, segundo);
            Assert.Equal("1", Valor(BdItem.ADN, "SELECT COUNT(*) FROM D_ExportacaoIGEFE WHERE Ano = 2026"));
            DataTable log = SQL.Q(BdItem.ADN, "SELECT l.NomeFicheiro, l.Ficheiro, l.EnviouFicheiro, e.CodigoEscolaAgrupamento FROM D_ExportacaoIGEFELog l JOIN D_ExportacaoIGEFE e ON l.FK_ExportacaoIGEFE = e.PK_ExportacaoIGEFE WHERE l.PK_ExportacaoIGEFELog = " + primeiro);
            Assert.Equal("A.zip", log.Rows[0]["NomeFicheiro"]);
            Assert.Equal(new byte[] { 1, 2 }, log.Rows[0]["Ficheiro"]);
            Assert.Equal(false, log.Rows[0]["EnviouFicheiro"]);
            Assert.Equal("1001", log.Rows[0]["CodigoEscolaAgrupamento"]);
        }

        [Fact]
        public void NotificarErros_envia_o_email_aos_supervisores_pelo_SMTP_da_escola()
        {
            using (var smtp = new SmtpSink(0))
            {
                SQL.X(BdItem.Regular, "INSERT INTO Configuracao (PK_Configuracao, Smtp, PortaSMTP, SMTPEnableSSL, NomeAmigavelEmail) VALUES (1, '127.0.0.1', " + smtp.Port + ", 0, 'Escola do Exemplo')");
                SQL.X(BdItem.Ident, "UPDATE Escola SET Email = 'escola@exemplo.pt' WHERE PK_Escola = 1");
                SQL.X(BdItem.Ident, "INSERT INTO D_Utilizador (Nome, Email, Supervisor) VALUES ('Diretor', 'diretor@exemplo.pt', 1), ('Sem email valido', 'nao-e-email', 1), ('Professor', 'prof@exemplo.pt', 0)");

                IGEFERcaNotificacaoService.NotificarErros(new DateTime(2026, 10, 5), "2026/2027");

                SmtpSink.Mensagem mensagem = Assert.Single(smtp.Mensagens);
                Assert.Equal("escola@exemplo.pt", mensagem.De);
                Assert.Equal(new[] { "diretor@exemplo.pt" }, mensagem.Para);
                Assert.Contains("A exportação automática RCA de outubro (ano letivo 2026/2027) terminou com erros.", IGEFERcaNotificacaoService.ComporMensagem(new DateTime(2026, 10, 5), "2026/2027"));
            }
        }

        [Fact]
        public void NotificarErros_sem_SMTP_configurado_nao_envia_e_um_SMTP_que_falha_fica_no_log_permanente()
        {
            SQL.X(BdItem.Ident, "INSERT INTO D_Utilizador (Nome, Email, Supervisor) VALUES ('Diretor', 'diretor@exemplo.pt', 1)");
            SQL.X(BdItem.Regular, "INSERT INTO Configuracao (PK_Configuracao, Smtp) VALUES (1, '')");
            IGEFERcaNotificacaoService.NotificarErros(new DateTime(2026, 10, 5), "2026/2027");
            Assert.Equal("0", Valor(BdItem.Ident, "SELECT COUNT(*) FROM LogPermanente"));

            SQL.X(BdItem.Regular, "UPDATE Configuracao SET Smtp = '127.0.0.1', PortaSMTP = 1");
            SQL.X(BdItem.Ident, "UPDATE Escola SET Email = 'escola@exemplo.pt' WHERE PK_Escola = 1");
            IGEFERcaNotificacaoService.NotificarErros(new DateTime(2026, 10, 5), "2026/2027");
            Assert.Equal("IGEFERcaNotificacaoService.NotificarErros", Valor(BdItem.Ident, "SELECT Origem FROM LogPermanente"));
        }

        [Fact]
        public void A_exportacao_automatica_ativada_no_menu_e_a_que_a_exportacao_automatica_le()
        {
            Assert.False(EscolaService.IGEFE_CheckExportacaoAutomaticamente(1));

            EscolaService.IGEFE_AtivarExportacaoAutomatica(1, true, "admin", "10.0.0.1");

            Assert.True(EscolaService.IGEFE_CheckExportacaoAutomaticamente(1));
        }

        public override void Dispose()
        {
            _igefe.Dispose();
            base.Dispose();
        }
    }

    /// <summary>A regular class of 2026 with Matemática, three pupils and their guardian, as the RCA export reads them.</summary>
    internal static class DadosRca
    {
        internal static void Inserir()
        {
            SQL.X(BdItem.Regular, @"UPDATE C_Curso SET Codigo_Interno = 0, FK_NivelEnsino = 4 WHERE PK_Curso = 600;
INSERT INTO M_Turma (PK_Turma, AnoLectivo, Designacao, FK_Escola, FK_Ano, DadosExtra) VALUES (20, 2026, 'B', 1, 11, '{""ConfigTurmaAvaliacao"":""{\""Inicio1P\"":\""2026-09-14\"",\""Fim1P\"":\""2026-12-16\"",\""Inicio2P\"":\""2027-01-04\"",\""Fim2P\"":\""2027-03-26\"",\""Inicio3P\"":\""2027-04-12\"",\""Fim3P\"":\""2027-06-18\""}""}');
INSERT INTO M_OfertaCurricular (PK_OfertaCurricular, FK_MatrizCurricular, FK_Turma) VALUES (210, 400, 20);
INSERT INTO M_OfertaTurno (PK_OfertaTurno, FK_OfertaCurricular, Numero) VALUES (310, 210, 1);
INSERT INTO D_DisciplinaTurmaMISI (FK_MatrizCurricular, FK_Turma, AppItem, Igefe, ParametroDisciplinaMISI, ExportarParaMISI) VALUES (400, 20, 2, '{""cod_disciplina"":""MAT""}', 'PAR', 1);
UPDATE D_EncarregadoEducacao SET IdTipoDoc = 5, DocIdent = '11111111', Sexo = 'F', DataNascimento = '19800101', Telemovel = '930000050' WHERE PK_EncarregadoEducacao = 50;
INSERT INTO M_Matricula (PK_Matricula, FK_Aluno, FK_Turma, FK_EncarregadoEducacao, FK_SituacaoDaMatricula, FK_Nivel, DataMatricula, EscalaoAse, ExportaAlunoMISI) VALUES (110, 1, 20, 50, 1, 7, '20260910', 'A', 1), (120, 2, 20, 50, 1, 7, '20260910', NULL, 1), (130, 3, 20, 50, 1, 7, '20260910', NULL, 1);
INSERT INTO M_LinhaMatricula (PK_LinhaMatricula, FK_Matricula, FK_OfertaTurno, FK_SituacaoMatricula) VALUES (1100, 110, 310, 1), (1200, 120, 310, 1), (1300, 130, 310, 1);");
            SQL.X(BdItem.Ident, @"INSERT INTO D_NomeAnoEscolar (PK_NomeAnoEscolar, NomeAbreviadoParaTurma, Designacao, FK_NivelEnsino) VALUES (11, '7.º', '7', 3);
INSERT INTO D_AnoLectivo (Ano, Fk_Escola, P1DataFim, P2DataFim, P3DataFim) VALUES (2026, 1, '20261216', '20270326', '20270618');
UPDATE I_IdentAluno SET ID_TipoDocIdent = 5, OutroDocIdent = '12345678', NFiscal = '123456789' WHERE PK_IdentAluno = 1;
UPDATE I_IdentAluno SET ID_TipoDocIdent = 3, OutroDocIdent = 'P1234567', ID_PaisEmissorDoc = 76, SEXO = NULL WHERE PK_IdentAluno = 2;
INSERT INTO I_IdentAluno (PK_IdentAluno, NumeroProcesso, NOME, SEXO, NASCIMENTO, ID_Nacionalidade, ID_TipoDocIdent) VALUES (3, 303, 'Carlos Sem Documento', 'M', '20130101', 620, 0);
");
            SQL.X(BdItem.Regular, @"INSERT INTO D_TurmaMISI (FK_Turma, AppItem, CodigoDGEstE) VALUES (20, 2, 'T-ME-20');");
        }
    }
}
