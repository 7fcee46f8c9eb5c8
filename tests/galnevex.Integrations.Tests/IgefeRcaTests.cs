/*
 * Tests for the RCA export to IGEFE. They cover pupil registration against a local fake IGEFE
 * server, the public-school check, the export log, error e-mails to supervisors and the
 * automatic-export switch. They also cover the pupil, enrolment, calendar and instrument payloads
 * and the document-number rules. xUnit builds a new instance for each test, so the constructor
 * points the IGEFE settings at the fake server and loads the DadosRca fixture before every test.
 * Each test then changes rows with SQL.X, runs the code under test and reads results back through
 * SQL.Q or the returned objects.
 */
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
    /// <summary>
    /// Inherits Definir, the database helpers and the teardown from BaseDados; Dispose below stops
    /// this fixture's server before that teardown runs.
    /// </summary>
    public class IgefeRcaTests : BaseDados
    {
        internal const string Utilizador = "<IGEFE_USERNAME>";
        internal const string Password = "<IGEFE_PASSWORD>";
        /// <summary>
        /// Year handed to every generator through Contexto; several SQL checks and expected dates
        /// hard-code 2026, so they must change together with it.
        /// </summary>
        internal const int Ano = 2026;

        /// <summary>
        /// Fake IGEFE server that accepts only these credentials; its discipline list carries
        /// UFCD0349, the code the professional-course test expects after
        /// DisciplinasManager.LoadData.
        /// </summary>
        private readonly IgefeServer _igefe = new IgefeServer(0, Utilizador, Password, "[{\"cod_disciplina\":\"UFCD0349\",\"des_disciplina\":\"Ambiente\"}]");

        public IgefeRcaTests()
        {
            // Points the integration at this server and credentials; the invalid-credentials test
            // overrides only the base URL, so the credentials stay the same while a server
            // expecting other ones answers.
            Definir("IGEFE:BaseUrl", _igefe.BaseUrl);
            Definir("Credenciais:InovarWS_IGEFE:UserName", Utilizador);
            Definir("Credenciais:InovarWS_IGEFE:Password", Password);
            // Runs after the settings so every test starts from the same class, pupils and
            // guardian.
            DadosRca.Inserir();
        }

        /// <summary>
        /// Export context for school 1001, year Ano; 1001 is the school code the tests expect as
        /// esc in the payloads and as CodigoEscolaAgrupamento in the log.
        /// </summary>
        internal static ContextoExportacao Contexto()
        {
            return ContextoExportacao.Criar(1, "1.0", 1001, Ano, "InovarAlunos 2.0");
        }

        /// <summary>
        /// Returns the first cell of the first row as text, or null when the query returns no rows
        /// or that cell is DBNull; for example, a COUNT(*) of one row comes back as "1".
        /// </summary>
        private static string Valor(BdItem bd, string sql)
        {
            DataTable dt = SQL.Q(bd, sql);
            return dt.Rows.Count == 0 || dt.Rows[0].IsNull(0) ? null : Convert.ToString(dt.Rows[0][0]);
        }

        /// <summary>
        /// Pupil 101 is valid and is registered. Pupil 202 has no sex in the fixture, so it is
        /// refused with an error naming the field and gets no ID_IGEFE. A run with no exception
        /// leaves ErroNoTry empty.
        /// </summary>
        [Fact]
        public void SendNewStudents_regista_os_alunos_novos_e_guarda_os_codigos_que_o_IGEFE_da()
        {
            JS_Aluno alunos = new ExpAluno(Contexto()).Generate().Item1;

            PreExportacao.Resultado resultado = PreExportacao.SendNewStudents(alunos, false);

            // The fake server records the code it issued for each process number; the same code
            // must appear both in I_IdentAluno and in the returned pupil list.
            string codigo = _igefe.CodigosAlunos["101"];
            Assert.Equal(codigo, Valor(BdItem.Ident, "SELECT ID_IGEFE FROM I_IdentAluno WHERE NumeroProcesso = 101"));
            Assert.Equal(new[] { codigo }, resultado.Alunos.p_alns.Select(x => x.cod_al_me));
            Assert.Contains(resultado.Erros, e => e.StartsWith("202 - Bruno Costa") && e.Contains("sexo"));
            Assert.Null(Valor(BdItem.Ident, "SELECT ID_IGEFE FROM I_IdentAluno WHERE NumeroProcesso = 202"));
            Assert.Equal("", resultado.ErroNoTry);
        }

        /// <summary>
        /// A second server that expects other credentials answers, so the 401 text reaches
        /// ErroNoTry and no pupils are returned.
        /// </summary>
        [Fact]
        public void SendNewStudents_sem_credenciais_validas_devolve_a_mensagem_de_erro_do_IGEFE()
        {
            Definir("IGEFE:BaseUrl", new IgefeServer(0, "outro", "outra").BaseUrl);
            JS_Aluno alunos = new ExpAluno(Contexto()).Generate().Item1;

            PreExportacao.Resultado resultado = PreExportacao.SendNewStudents(alunos, false);

            Assert.Equal("401 - Credenciais inválidas", resultado.ErroNoTry);
            Assert.Empty(resultado.Alunos.p_alns);
        }

        /// <summary>
        /// School 1001 starts as public; marking it private switches UsaEduConnect off for the same
        /// code.
        /// </summary>
        [Fact]
        public void UsaEduConnect_so_para_escolas_publicas()
        {
            Assert.True(IGEFERcaService.UsaEduConnect("1001"));

            SQL.X(BdItem.Ident, "UPDATE Escola SET Privada = 1 WHERE CodigoEscola = '1001'");

            Assert.False(IGEFERcaService.UsaEduConnect("1001"));
        }

        /// <summary>
        /// Two generations for the same year and school must add two log rows but share one
        /// D_ExportacaoIGEFE row. The first log row keeps its own file name and bytes, is not yet
        /// marked as sent, and joins to a row holding the school code.
        /// </summary>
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

        /// <summary>
        /// Uses a local SMTP sink on its own port, with SSL off and the school address as sender.
        /// </summary>
        [Fact]
        public void NotificarErros_envia_o_email_aos_supervisores_pelo_SMTP_da_escola()
        {
            using (var smtp = new SmtpSink(0))
            {
                SQL.X(BdItem.Regular, "INSERT INTO D_Configuracao (PK_Configuracao, Smtp, PortaSMTP, SMTPEnableSSL, NomeAmigavelEmail) VALUES (1, '127.0.0.1', " + smtp.Port + ", 0, 'Escola do Exemplo')");
                SQL.X(BdItem.Ident, "UPDATE Escola SET Email = 'escola@exemplo.pt' WHERE PK_Escola = 1");
                // Of the three users, only the supervisor with a well-formed address should
                // receive mail: the invalid address and the non-supervisor are both expected to be
                // left out, giving exactly one recipient.
                SQL.X(BdItem.Ident, "INSERT INTO D_Utilizador (Nome, Email, Supervisor) VALUES ('Diretor', 'diretor@exemplo.pt', 1), ('Sem email valido', 'nao-e-email', 1), ('Professor', 'prof@exemplo.pt', 0)");

                IGEFERcaNotificacaoService.NotificarErros(new DateTime(2026, 10, 5), "2026/2027");

                SmtpSink.Mensagem mensagem = Assert.Single(smtp.Mensagens);
                Assert.Equal("escola@exemplo.pt", mensagem.De);
                Assert.Equal(new[] { "diretor@exemplo.pt" }, mensagem.Para);
                // The October date must show up as the month name and the school year as given.
                Assert.Contains("A exportação automática RCA de outubro (ano letivo 2026/2027) terminou com erros.", IGEFERcaNotificacaoService.ComporMensagem(new DateTime(2026, 10, 5), "2026/2027"));
            }
        }

        /// <summary>
        /// An empty Smtp host must skip sending without writing to LogPermanente. Port 1 then makes
        /// the send fail, and the test expects that failure to be written to LogPermanente with
        /// this method as Origem rather than thrown to the caller.
        /// </summary>
        [Fact]
        public void NotificarErros_sem_SMTP_configurado_nao_envia_e_um_SMTP_que_falha_fica_no_log_permanente()
        {
            SQL.X(BdItem.Ident, "INSERT INTO D_Utilizador (Nome, Email, Supervisor) VALUES ('Diretor', 'diretor@exemplo.pt', 1)");
            SQL.X(BdItem.Regular, "INSERT INTO D_Configuracao (PK_Configuracao, Smtp) VALUES (1, '')");
            IGEFERcaNotificacaoService.NotificarErros(new DateTime(2026, 10, 5), "2026/2027");
            Assert.Equal("0", Valor(BdItem.Ident, "SELECT COUNT(*) FROM LogPermanente"));

            SQL.X(BdItem.Regular, "UPDATE D_Configuracao SET Smtp = '127.0.0.1', PortaSMTP = 1");
            SQL.X(BdItem.Ident, "UPDATE Escola SET Email = 'escola@exemplo.pt' WHERE PK_Escola = 1");
            IGEFERcaNotificacaoService.NotificarErros(new DateTime(2026, 10, 5), "2026/2027");
            Assert.Equal("IGEFERcaNotificacaoService.NotificarErros", Valor(BdItem.Ident, "SELECT Origem FROM LogPermanente"));
        }

        /// <summary>
        /// The flag set by IGEFE_AtivarExportacaoAutomatica for school 1 must be the one
        /// IGEFE_CheckExportacaoAutomaticamente reads; the fixture starts with it off.
        /// </summary>
        [Fact]
        public void A_exportacao_automatica_ativada_no_menu_e_a_que_a_exportacao_automatica_le()
        {
            Assert.False(EscolaService.IGEFE_CheckExportacaoAutomaticamente(1));

            EscolaService.IGEFE_AtivarExportacaoAutomatica(1, true, "admin", "10.0.0.1");

            Assert.True(EscolaService.IGEFE_CheckExportacaoAutomaticamente(1));
        }

        [Fact]
        public void ExpAluno_exclui_quem_nao_tem_documento_e_omite_os_documentos_opcionais_invalidos()
        {
            // Gives pupil 2 a NIF of the wrong length and an all-zero NISS; both are optional for
            // that pupil, so they are dropped instead of excluding the pupil.
            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET NFiscal = '123', SubsidioNumero = '00000000000' WHERE PK_IdentAluno = 2");

            Tuple<JS_Aluno, JS_Matricula> dados = new ExpAluno(Contexto()).Generate();

            // Pupil 303 has document type 0 in the fixture, so it is the only exclusion; pupils
            // 101 and 202 stay, sorted here for a stable comparison.
            AlunoExcluido excluido = Assert.Single(dados.Item1.GetExcluidos());
            Assert.Equal("303", excluido.NumProcesso);
            Assert.Equal(new[] { "101", "202" }, dados.Item1.p_alns.Select(a => a.num_al_ext).OrderBy(x => x));
            JS_Aluno.PAln ana = dados.Item1.p_alns.Single(a => a.num_al_ext == "101");
            // A citizen card keeps number, NIF and PT as issuing country; the passport of pupil
            // 202 keeps the issuing country set in its record and empty NIF and NISS.
            Assert.Equal(("CAC", "12345678", "123456789", "PT"), (ana.p_dis[0].tp_di, ana.p_dis[0].n_di, ana.p_dis[0].nif, ana.p_dis[0].pais_emi_di));
            Assert.Equal(("4700", "123", "Braga"), (ana.p_mor[0].cp4, ana.p_mor[0].cp3, ana.p_mor[0].local_mor));
            JS_Aluno.PAln bruno = dados.Item1.p_alns.Single(a => a.num_al_ext == "202");
            Assert.Equal(("PAS", "", "", "BR"), (bruno.p_dis[0].tp_di, bruno.p_dis[0].nif, bruno.p_dis[0].niss, bruno.p_dis[0].pais_emi_di));
            JS_Matricula.PAln matriculaBruno = dados.Item2.p_esc.Single().p_alns.Single(m => m.GetNumAlExt() == "202");
            // The dropped fields are reported on the enrolment context as field and reason, in
            // this order.
            Assert.Equal(new[] { "NIF: tamanho errado", "NISS: só zeros" }, matriculaBruno.GetContexto().CamposNaoEnviados.Select(c => c.Campo + ": " + c.Motivo));
        }

        [Fact]
        public void ExpAluno_matricula_com_o_tipo_e_o_codigo_do_curso_a_turma_e_as_disciplinas()
        {
            // Fixture dates are stored as yyyyMMdd and must come out as dd-MM-yyyy; the enrolment
            // situation date of 2027-01-15 is expected as the class end date dt_fim_trm.
            SQL.X(BdItem.Regular, "UPDATE M_Matricula SET DataSituacaoDaMatricula = '20270115' WHERE PK_Matricula = 110; UPDATE M_LinhaMatricula SET DataSituacao = '20261105' WHERE PK_LinhaMatricula = 1100");
            JS_Matricula matriculas = new ExpAluno(Contexto()).Generate().Item2;

            JS_Matricula.PEsc escola = Assert.Single(matriculas.p_esc);
            // The school year 2026 is written as the two-digit pair "2627".
            Assert.Equal(("1001", "2627"), (escola.esc, matriculas.ano_let));
            JS_Matricula.PAln ana = escola.p_alns.Single(m => m.GetNumAlExt() == "101");
            Assert.Equal(("MA", "10-09-2026", "31-08-2027", "B3", "7", "BRG"), (ana.sit_esc, ana.dt_ini_al_esc, ana.dt_fim_al_esc, ana.ccl, ana.ae, ana.mdl));
            // The course code is built from course 600, and the ASE profile from escalão A.
            Assert.Equal(("", "REG", "REG_CURSO_600"), (ana.tp_ens, ana.tp_crs, ana.cod_crs));
            Assert.Equal(("ASE", "ASE_A"), (ana.prf_p_alu[0].tp_prf_alu, ana.prf_p_alu[0].val_prl_alu));
            JS_Matricula.TrmPAlu turma = Assert.Single(ana.trm_p_alu);
            // The class code joins the regular prefix, class 20, year name 7 and designation B.
            // trm_cod_me comes from the D_TurmaMISI code inserted by the fixture.
            Assert.Equal(("REG_20-7B", "T-ME-20", "B", "15-01-2027"), (turma.trm_cod, turma.trm_cod_me, turma.trm_des, turma.dt_fim_trm));
            Assert.Equal(("REG", "REG_CURSO_600"), (turma.trm_p_crs[0].trm_tp_crs, turma.trm_p_crs[0].trm_cod_crs));
            // MAT comes from the Igefe JSON of the discipline mapping and PAR from its
            // ParametroDisciplinaMISI.
            Assert.Equal(("MAT", "MA", "PAR"), (turma.dscpls_trm[0].cod_dscpl, turma.dscpls_trm[0].tp_avrb, turma.dscpls_trm[0].param_dscpl));
        }

        [Fact]
        public void ExpAluno_deixa_de_fora_as_disciplinas_nao_exportadas_e_as_situacoes_que_nao_saem()
        {
            // Situation 5 on enrolment 120 and its line, and ExportaAlunoMISI = 0 on enrolment
            // 130, must leave only pupil 101.
            SQL.X(BdItem.Regular, "UPDATE M_LinhaMatricula SET FK_SituacaoMatricula = 5 WHERE PK_LinhaMatricula = 1200; UPDATE M_Matricula SET FK_SituacaoDaMatricula = 5 WHERE PK_Matricula = 120; UPDATE M_Matricula SET ExportaAlunoMISI = 0 WHERE PK_Matricula = 130");

            JS_Matricula matriculas = new ExpAluno(Contexto()).Generate().Item2;

            Assert.Equal(new[] { "101" }, matriculas.p_esc.Single().p_alns.Select(m => m.GetNumAlExt()));

            // With no discipline marked for export, the school block disappears entirely rather
            // than staying empty.
            SQL.X(BdItem.Regular, "UPDATE D_DisciplinaTurmaMISI SET ExportarParaMISI = 0");
            Assert.Empty(new ExpAluno(Contexto()).Generate().Item2.p_esc);
        }

        [Fact]
        public void ExpAluno_inclui_os_alunos_do_profissional_com_as_notas_dos_modulos()
        {
            // Makes the professional class exportable for 2026, enrols pupil 4 there, gives the
            // module code 0349 and a grade date, and adds class 21 TJ as a grouping target.
            SQL.X(BdItem.Profissional, @"UPDATE M_Turma SET AnoLectivo = 2026, ExportarTurmaParaMISI = 1; UPDATE M_Matricula SET FK_Aluno = 4, ExportarMISI = 1, DataMatricula = '20260905';
UPDATE C_ModuloCurricular SET Codigo = '0349', DoTipoUC = 0; UPDATE M_LinhaMatriculaModulo SET DataNota = '20261120'; UPDATE D_EncarregadoEducacao SET TipoDocumentoIdentificacao = 5, DocIdent = '22222222';
INSERT INTO M_Turma (PK_Turma, AnoLectivo, FK_Ano, Designacao) VALUES (21, 2026, 14, 'TJ')");
            // Maps discipline 410 to class 20, groups class 20 under principal class 21 and gives
            // enrolment 110 the OPCAO parameter for that discipline.
            SQL.X(BdItem.Regular, @"INSERT INTO D_DisciplinaTurmaMISI (FK_MatrizCurricular, FK_Turma, AppItem, Igefe, ExportarParaMISI) VALUES (410, 20, 1, '{""cod_disciplina"":""PRG""}', 1);
INSERT INTO M_TurmaAgrupadaParaMISI (FK_TurmaPrincipal, FK_TurmaAgrupada, Profissional) VALUES (21, 20, 1);
INSERT INTO D_DisciplinaTurmaMISIAluno (FK_Turma, FK_Matricula, FK_MatrizCurricular, AppItem, NomeParametro) VALUES (20, 110, 410, 1, 'OPCAO')");
            SQL.X(BdItem.Ident, "INSERT INTO I_IdentAluno (PK_IdentAluno, NumeroProcesso, NOME, SEXO, NASCIMENTO, ID_Nacionalidade, ID_TipoDocIdent, OutroDocIdent) VALUES (4, 404, 'Diana Prof', 'F', '20090101', 620, 5, '33333333')");
            // Reloads the discipline data after the inserts above and before the export runs.
            IgefeLIB.Services.DisciplinasManager.LoadData();

            JS_Matricula.PAln diana = new ExpAluno(Contexto()).Generate().Item2.p_esc.SelectMany(e => e.p_alns).Single(m => m.GetNumAlExt() == "404");

            Assert.Equal(("CP", "CP", "PRO_CURSO_610", "S"), (diana.mdl, diana.tp_crs, diana.cod_crs, diana.ccl));
            JS_Matricula.TrmPAlu turma = Assert.Single(diana.trm_p_alu);
            // The class code uses principal class 21 and its designation TJ, not the grouped class
            // 20.
            Assert.Equal("PRO_21-10TJ", turma.trm_cod);
            JS_Matricula.DscplsTrm disciplina = Assert.Single(turma.dscpls_trm);
            Assert.Equal(("UFCD0349", "FE", "OPCAO"), (disciplina.cod_dscpl, disciplina.formacao, disciplina.param_dscpl));
            // Expects two module grades in this order: the grade dated 2026-11-20 above, then a
            // second grade dated 18-06-2027, the same day as the fixture's third-period end.
            Assert.Equal(new[] { "16 20-11-2026", "15 18-06-2027" }, disciplina.dscpls_trm_avl.Select(a => a.val_avl + " " + a.dt_avl));
        }

        /// <summary>
        /// The three periods come from the ConfigTurmaAvaliacao dates in class 20's DadosExtra and
        /// are written as dd-MM-yyyy.
        /// </summary>
        [Fact]
        public void ExpCalendarioEscolar_da_os_tres_periodos_das_turmas_exportadas()
        {
            JS_Calendario calendario = new ExpCalendarioEscolar(Contexto()).Generate();

            JS_Calendario.pesc escola = Assert.Single(calendario.p_esc);
            Assert.Equal(("1001", "PER"), (escola.esc, escola.tp_org_esc));
            Assert.Equal(new[] { "1_PER 7 BRG 14-09-2026 16-12-2026", "2_PER 7 BRG 04-01-2027 26-03-2027", "3_PER 7 BRG 12-04-2027 18-06-2027" },
                escola.p_cal.Select(c => c.tp_cal + " " + c.ae + " " + c.mdl + " " + c.dt_ini_cal + " " + c.dt_fim_cal));

            // Without any exported discipline, no school appears in the calendar either.
            SQL.X(BdItem.Regular, "UPDATE D_DisciplinaTurmaMISI SET ExportarParaMISI = 0");
            Assert.Empty(new ExpCalendarioEscolar(Contexto()).Generate().p_esc);
        }

        [Fact]
        public void ExpInstrumentos_da_o_tipo_de_cada_instrumento_e_deixa_de_fora_professores_sem_NIF()
        {
            // Adds a teacher with no NIF. Professor 7 gets an instrument from the p_professorteste
            // table and two V2 evaluations, only the first of which points at an instrument row.
            // Professor 8 gets one p_professorteste row.
            SQL.X(BdItem.Ident, "INSERT INTO D_Professor (PK_Professor, Nome, NumeroContribuinte) VALUES (8, 'Sem NIF', NULL)");
            SQL.X(BdItem.Regular, @"INSERT INTO p_professorteste (FK_Turma, FK_Disciplina, FK_GrupoOpcaoDisciplinar, FK_Professor, Data, DescricaoInstrumento, AplicacaoOrigem) VALUES
(20, 500, 0, 7, '20261020', 'Apresentação oral', 2), (20, 500, 0, 8, '20261021', 'Teste', 2);
INSERT INTO D_CriteriosAvalV2Instrumento (Id, Instrumento) VALUES (1, 'Teste');
INSERT INTO D_CriteriosAvalV2Avaliacao (IdTurma, IdDisciplina, IdGrupo, IdProfessor, Data, IdInstrumento) VALUES (20, 500, 0, 7, '20261105', 1), (20, 500, 0, 7, '20261106', 2);");

            JS_Instrumento instrumentos = new ExpInstrumentos(Contexto()).Generate();

            // Only professor 7's discipline survives: professor 8 has no NIF and is left out.
            JS_Instrumento.ptrm turma = Assert.Single(Assert.Single(instrumentos.p_esc).p_trm);
            Assert.Equal(("REG_20-7B", "T-ME-20"), (turma.trm_cod, turma.trm_cod_me));
            JS_Instrumento.pdscpl disciplina = Assert.Single(turma.p_dscpl);
            Assert.Equal(("MAT", 210000007), (disciplina.cod_dscpl, disciplina.nif_doc));
            // The V2 evaluation with instrument 1 appears with that instrument's name and date;
            // the one pointing at instrument 2, which has no row, is expected not to appear. Lines
            // are sorted for a stable comparison.
            Assert.Equal(new[] { "APR Apresentação oral 20-10-2026", "TES Teste 05-11-2026" },
                disciplina.p_instr.Select(i => i.tp_instr + " " + i.des_instr + " " + i.dt_instr).OrderBy(x => x));
        }

        [Fact]
        public void DocumentosRca_regras_dos_numeros_de_documento()
        {
            // Each invalid number yields a reason text and a valid one yields null; an SNS number
            // equal to the given NIF is refused.
            Assert.Equal("só zeros", DocumentosRca.MotivoInvalido(DocumentosRca.Nif, "000000000"));
            Assert.Equal("NIF genérico", DocumentosRca.MotivoInvalido(DocumentosRca.Nif, "999999990"));
            Assert.Equal("dígito de controlo errado", DocumentosRca.MotivoInvalido(DocumentosRca.Nif, "123456780"));
            Assert.Null(DocumentosRca.MotivoInvalido(DocumentosRca.Nif, "123456789"));
            Assert.Equal("não começa por 1 ou 2", DocumentosRca.MotivoInvalido(DocumentosRca.Niss, "31234567890"));
            Assert.Equal("igual ao NIF", DocumentosRca.MotivoInvalido(DocumentosRca.Sns, "123456789", "123456789"));
            Assert.False(DocumentosRca.Opcional(DocumentosRca.Aluno, DocumentosRca.Nif, "CAC"));
            Assert.True(DocumentosRca.Opcional(DocumentosRca.EE, DocumentosRca.Niss, "CAC"));
            // A citizen card is issued in PT whatever is passed; a passport with an empty second
            // argument takes the third.
            Assert.Equal("PT", DocumentosRca.PaisEmissor("CAC", "BR", "BR"));
            Assert.Equal("BR", DocumentosRca.PaisEmissor("PAS", "", "BR"));
        }

        public override void Dispose()
        {
            // Stops the fake server before the base class releases its resources.
            _igefe.Dispose();
            base.Dispose();
        }
    }

    /// <summary>A regular class of 2026 with Matemática, three pupils and their guardian, as the RCA export reads them.</summary>
    internal static class DadosRca
    {
        internal static void Inserir()
        {
            // Regular database: course 600, class 20 with the three period dates, one curricular
            // offer and shift, the MAT discipline mapping, guardian 50 and enrolments 110, 120 and
            // 130 for pupils 1, 2 and 3, each with one line on shift 310.
            SQL.X(BdItem.Regular, @"UPDATE C_Curso SET Codigo_Interno = 0, FK_NivelEnsino = 4 WHERE PK_Curso = 600;
INSERT INTO M_Turma (PK_Turma, AnoLectivo, Designacao, FK_Escola, FK_Ano, DadosExtra) VALUES (20, 2026, 'B', 1, 11, '{""ConfigTurmaAvaliacao"":""{\""Inicio1P\"":\""2026-09-14\"",\""Fim1P\"":\""2026-12-16\"",\""Inicio2P\"":\""2027-01-04\"",\""Fim2P\"":\""2027-03-26\"",\""Inicio3P\"":\""2027-04-12\"",\""Fim3P\"":\""2027-06-18\""}""}');
INSERT INTO M_OfertaCurricular (PK_OfertaCurricular, FK_MatrizCurricular, FK_Turma) VALUES (210, 400, 20);
INSERT INTO M_OfertaTurno (PK_OfertaTurno, FK_OfertaCurricular, Numero) VALUES (310, 210, 1);
INSERT INTO D_DisciplinaTurmaMISI (FK_MatrizCurricular, FK_Turma, AppItem, Igefe, ParametroDisciplinaMISI, ExportarParaMISI) VALUES (400, 20, 2, '{""cod_disciplina"":""MAT""}', 'PAR', 1);
UPDATE D_EncarregadoEducacao SET IdTipoDoc = 5, DocIdent = '11111111', Sexo = 'F', DataNascimento = '19800101', Telemovel = '930000050' WHERE PK_EncarregadoEducacao = 50;
INSERT INTO M_Matricula (PK_Matricula, FK_Aluno, FK_Turma, FK_EncarregadoEducacao, FK_SituacaoDaMatricula, FK_Nivel, DataMatricula, EscalaoAse, ExportaAlunoMISI) VALUES (110, 1, 20, 50, 1, 11, '20260910', 'A', 1), (120, 2, 20, 50, 1, 11, '20260910', NULL, 1), (130, 3, 20, 50, 1, 11, '20260910', NULL, 1);
INSERT INTO M_LinhaMatricula (PK_LinhaMatricula, FK_Matricula, FK_OfertaTurno, FK_SituacaoMatricula) VALUES (1100, 110, 310, 1), (1200, 120, 310, 1), (1300, 130, 310, 1);");
            // Identity database: year name 7, period end dates for 2026, pupil 1 with a citizen
            // card and NIF, pupil 2 with a passport and no sex, and pupil 303 with document type
            // 0.
            SQL.X(BdItem.Ident, @"INSERT INTO D_NomeAnoEscolar (PK_NomeAnoEscolar, NomeAbreviadoParaTurma, Designacao, FK_NivelEnsino) VALUES (11, '7.º', '7', 3);
INSERT INTO D_AnoLectivo (Ano, Fk_Escola, P1DataFim, P2DataFim, P3DataFim) VALUES (2026, 1, '20261216', '20270326', '20270618');
UPDATE I_IdentAluno SET ID_TipoDocIdent = 5, OutroDocIdent = '12345678', NFiscal = '123456789' WHERE PK_IdentAluno = 1;
UPDATE I_IdentAluno SET ID_TipoDocIdent = 3, OutroDocIdent = 'P1234567', ID_PaisEmissorDoc = 76, SEXO = NULL WHERE PK_IdentAluno = 2;
INSERT INTO I_IdentAluno (PK_IdentAluno, NumeroProcesso, NOME, SEXO, NASCIMENTO, ID_Nacionalidade, ID_TipoDocIdent) VALUES (3, 303, 'Carlos Sem Documento', 'M', '20130101', 620, 0);
");
            // DGEstE code of class 20, expected as trm_cod_me.
            SQL.X(BdItem.Regular, @"INSERT INTO D_TurmaMISI (FK_Turma, AppItem, CodigoDGEstE) VALUES (20, 2, 'T-ME-20');");
        }
    }
}
