/*
 * Tests for the KSTK export. They check the ten-entry CSV zip with regular and professional data,
 * the stored copy in FilesService, and the optional header, password and table transformer. They
 * also cover the evaluation lines for period and semester years, absences, guardians, CsvBuilder
 * formatting and situation codes. Keys are prefixed REG_ or PROF_ by source database, and the
 * tests expect output from the professional database only while it exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using galnevex.Integrations.Kstk;
using ICSharpCode.SharpZipLib.Zip;
using InovarMais.Avaliacoes.V3;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices.GLOBAL_;
using Microsoft.Data.Sqlite;
using ServiceStack;
using Xunit;

namespace galnevex.Integrations.Tests
{
    public class KstkTests : BaseDados
    {
        /// <summary>
        /// Reads one zip entry as text; with no password it reads an unencrypted zip.
        /// </summary>
        private static string Entrada(byte[] zip, string nome, string password = null)
        {
            using (var ficheiro = new ZipFile(new MemoryStream(zip)) { Password = password })
            using (var reader = new StreamReader(ficheiro.GetInputStream(ficheiro.GetEntry(nome))))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Assumes the CSV rows end with Environment.NewLine, so the array length is the number of
        /// rows.
        /// </summary>
        private static string[] Linhas(string csv) => csv.Split(Environment.NewLine);

        [Fact]
        public void GetKSTKFiles_guarda_o_zip_e_devolve_o_guardado_ate_ser_gerado_de_novo()
        {
            var service = new KstkService();
            byte[] zip = service.GetKSTKFiles(2024);

            Assert.Contains("\"Ana Silva\"", Entrada(zip, "aluno.csv"));
            // The first call both returns the zip and stores it under KSTK#2024#v13.
            Assert.Equal(zip, FilesService.GetFile("KSTK#2024#v13").File);

            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET NOME = 'Ana Sousa' WHERE PK_IdentAluno = 1");
            Assert.Equal(zip, service.GetKSTKFiles(2024));

            FilesService.SaveFile(new InovarServices.DALDTOs.Ficheiro { ID = "KSTK#2024#v12", Nome = "KSTK", File = new byte[] { 1 } });
            FilesService.SaveFile(new InovarServices.DALDTOs.Ficheiro { ID = "KSTK#2023#v13", Nome = "KSTK", File = new byte[] { 2 } });
            // Regeneration must remove the v12 entry of the same year but keep the 2023 entry.
            service.GenerateKSTKFiles(2024);

            Assert.Contains("\"Ana Sousa\"", Entrada(service.GetKSTKFiles(2024), "aluno.csv"));
            Assert.Equal("", FilesService.GetFile("KSTK#2024#v12").ID);
            Assert.Equal("KSTK#2023#v13", FilesService.GetFile("KSTK#2023#v13").ID);
        }

        [Fact]
        public void GenerateZipFile_da_as_dez_entradas_com_dados_regulares_e_profissionais()
        {
            // Without the optional arguments the zip has no header row, so each line is a data
            // row.
            byte[] zip = GenerateFile.GenerateZipFile(2024);

            using (var ficheiro = new ZipFile(new MemoryStream(zip)))
                Assert.Equal(new[] { "matricula.csv", "aluno.csv", "encedu.csv", "professor.csv", "assiduidadealuno.csv", "AssiduidadeRelativa.csv",
                    "avaliacaoModular.csv", "OfertaProfissional.csv", "ProfessorDisciplina.csv", "avaliacao.csv" }, ficheiro.Cast<ZipEntry>().Select(e => e.Name));

            string[] matriculas = Linhas(Entrada(zip, "matricula.csv"));
            Assert.Equal(2, matriculas.Length);
            // Enrolment keys carry the source prefix; the regular row shows its class as REG_10,
            // and the professional row carries its cycle years.
            Assert.StartsWith("\"REG_100\",\"1\",\"2024\",\"MAT\",\"Matriculado\",\"2024-09-02\",\"1\",\"Transita\"", matriculas[0]);
            Assert.Contains("\"REG_10\",\"7.º A\"", matriculas[0]);
            Assert.StartsWith("\"PROF_110\",\"2\",\"2024\"", matriculas[1]);
            Assert.Contains("\"PROF_20\",\"10º Ano TI\",\"14\",\"10\",\"5\",\"SEC\"", matriculas[1]);
            Assert.Contains("\"2024-2027\"", matriculas[1]);
            Assert.Equal(2, Linhas(Entrada(zip, "aluno.csv")).Length);
            Assert.Equal(2, Linhas(Entrada(zip, "encedu.csv")).Length);
            Assert.StartsWith("\"7\",\"Carla Mendes\",\"210000007\"", Entrada(zip, "professor.csv"));
            Assert.Equal(2, Linhas(Entrada(zip, "assiduidadealuno.csv")).Length);
            // The module grade is a single line, with no header and no trailing newline.
            Assert.Equal("\"NFM_1200\",\"2\",\"2024\",\"PROF_610\",\"PROF_510\",\"Programação\",\"M1\",\"1\",\"Algoritmia\",\"7\",\"16\",\"2024-11-20\"", Entrada(zip, "avaliacaoModular.csv"));
            Assert.StartsWith("\"PROF_610\",\"481\",\"Técnico de Informática\",\"3\",\"PROF_510\"", Entrada(zip, "OfertaProfissional.csv"));
            Assert.Equal(new[] { "\"7\",\"REG_10\",\"REG_500\",\"Matemática\"", "\"7\",\"PROF_20\",\"PROF_510\",\"Programação\"" }, Linhas(Entrada(zip, "ProfessorDisciplina.csv")));
            Assert.Contains("\"1\",\"REG_10\",\"REG_500\",\"1\",\"2024\",\"1\",\"1P\"", Entrada(zip, "AssiduidadeRelativa.csv"));
            Assert.Contains("\"2\",\"PROF_20\",\"PROF_510\",\"1\",\"2024\",\"1\",\"1P\"", Entrada(zip, "AssiduidadeRelativa.csv"));
        }

        [Fact]
        public void GenerateZipFile_com_cabecalhos_password_e_transformador()
        {
            var tabelas = new List<string>();
            // The transformer is called once for each table it is allowed to change, with the
            // table's name, and must return the table to write; here it keeps only a few columns.
            byte[] zip = GenerateFile.GenerateZipFile(2024, true, "segredo", (dt, nome) =>
            {
                tabelas.Add(nome);
                return Utils.RemoveColumnsExcept(dt, new List<string> { "ERPPK_ALUNO", "NOME_ALUNO", "NOME_EE", "NOME_PROF", "ERPPK_MATRICULA" });
            });

            // The enrolment and guardian tables are each passed twice, in this order; avaliacao is
            // not passed, so it keeps all its columns.
            Assert.Equal(new[] { "Matriculas", "Matriculas", "Alunos", "EE", "EE", "Professores" }, tabelas);
            // A wrong password must make SharpZipLib throw ZipException.
            Assert.Throws<ZipException>(() => Entrada(zip, "aluno.csv", "errada"));
            Assert.Equal(new[] { "\"ERPPK_ALUNO\",\"NOME_ALUNO\"", "\"1\",\"Ana Silva\"", "\"2\",\"Bruno Costa\"" }, Linhas(Entrada(zip, "aluno.csv", "segredo")));
            Assert.Equal("\"ERPPK_MATRICULA\",\"ERPPK_ALUNO\"", Linhas(Entrada(zip, "matricula.csv", "segredo"))[0]);
            Assert.StartsWith("\"ERPPK_AVALIACAO\",\"ERPPK_ALUNO\",\"ANO_LECTIVO_MATRICULA\"", Entrada(zip, "avaliacao.csv", "segredo"));
            // The transformer must not remain set on Config after the call.
            Assert.Null(Config.DataTransformer);
        }

        [Fact]
        public void GenerateAllInfoCSV_num_ano_de_periodos()
        {
            string[] avaliacoes = Linhas(GenerateFile.GenerateAllInfoCSV(2024).Avaliacoes);

            Assert.Contains("\"1P_700\",\"1\",\"2024\",\"P1\",\"1º Periodo\",\"CI\",\"Classificação Interna\",\"CI\",\"Classificação Interna\",\"2024-12-15\",\"REG_500\",\"Matemática\",\"3\",\"\",\"\",\"7\",\"N\",\"\",\"1\"", avaliacoes);
            Assert.Contains(avaliacoes, l => l.StartsWith("\"3P_700\",") && l.Contains("\"1\",\"Passou\""));
            Assert.Contains(avaliacoes, l => l.StartsWith("\"1P_710\",") && l.Contains("\"Suficiente\""));
            Assert.Contains(avaliacoes, l => l.StartsWith("\"NF_1100\",\"2\",\"2024\"") && l.Contains("\"15\""));
            Assert.Contains("\"PAP_1400\",\"2\",\"2024\",\"\",\"\",\"CI\",\"Classificação Interna\",\"PAP\",\"PAP\",\"2025-07-15\",\"\",\"\",\"17\",\"1\",\"Passou\",\"\",\"N\",\"\",\"1\"", avaliacoes);
            // Every evaluation line is expected to have 19 quoted fields, whatever its kind.
            Assert.All(avaliacoes, l => Assert.Equal(19, l.Split("\",\"").Length));
        }

        [Fact]
        public void GenerateAllInfoCSV_num_ano_de_semestres_le_as_avaliacoes_dos_momentos_da_turma()
        {
            // Switches the school to semesters from 2024 and gives class 10 two semesters plus one
            // intercalar period based on semester 1.
            SQL.X(BdItem.Ident, "UPDATE Escola SET UsaSemestres = 1, AnoInicialSemestres = 2024");
            var config = "{\"Periodos\":[" +
                "{\"Id\":1,\"DesignacaoCurta\":\"1.º S\",\"PeriodoClassico\":1,\"Inicio\":\"2024-09-12\",\"Fim\":\"2025-01-31\"}," +
                "{\"Id\":2,\"DesignacaoCurta\":\"2.º S\",\"PeriodoClassico\":3,\"Inicio\":\"2025-02-03\",\"Fim\":\"2025-06-20\"}," +
                "{\"Id\":3,\"DesignacaoCurta\":\"1.º S\",\"Intercalar\":true,\"IdOrganizacaoPeriodoBase\":1,\"Inicio\":\"2024-09-12\",\"Fim\":\"2024-11-08\"}]}";
            SQL.X(BdItem.Regular, "UPDATE M_Turma SET DadosExtra = @dados WHERE PK_Turma = 10",
                SQL.Parameter("dados", Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string> { { "ConfigTurmaAvaliacaoSemestres", config } })));
            string disciplina = new DTODisciplina(500, 0, 0).ToJson();
            // Adds one evaluation for each period id with grades 3, 4 and 2; NotaPositiva is false
            // only for grade 2, and the intercalar line is expected to end in "0".
            foreach (var (momento, nota) in new[] { ("1", "3"), ("2", "4"), ("3", "2") })
                SQL.X(BdItem.Ident, "INSERT INTO Avaliacao (Origem, AppItem, AnoLetivo, Tipo, Aluno, Momento, Disciplina, Actividade, NotaValor, NotaPositiva) VALUES ('DWH', 2, 2024, 'AI', '1', @momento, @disciplina, 'AI', @nota, @positiva)",
                    SQL.Parameter("momento", momento), SQL.Parameter("disciplina", disciplina), SQL.Parameter("nota", nota), SQL.Parameter("positiva", nota != "2"));
            Secundario_e_segundo_professor();

            string[] avaliacoes = Linhas(GenerateFile.GenerateAllInfoCSV(2024).Avaliacoes);

            Assert.Contains("\"REG_500\",\"Matemática\",\"3\",\"\",\"\",\"7\"", Assert.Single(avaliacoes, l => l.StartsWith("\"1\",\"1\",\"2024\",\"S1\",\"1.º S\",\"CI\"")));
            foreach (var chave in new[] { "EX1F_1", "EX2F_1", "CF_700" })
                Assert.Single(avaliacoes, l => l.StartsWith("\"" + chave + "\","));
            Assert.EndsWith("\"7\",\"N\",\"\",\"0\"", Assert.Single(avaliacoes, l => l.StartsWith("\"CIF_700\",")));
            Assert.Contains(avaliacoes, l => l.StartsWith("\"2\",\"1\",\"2024\",\"S2\",\"2.º S\",\"CI\"") && l.Contains("\"4\",\"1\",\"Passou\""));
            Assert.Contains(avaliacoes, l => l.StartsWith("\"3\",\"1\",\"2024\",\"S1I1\",\"1.º S Intercalar 1\",\"CII\"") && l.EndsWith("\"2\",\"\",\"\",\"7\",\"N\",\"\",\"0\""));
            // In a semester year the period keys such as 1P_700 disappear, while the professional
            // final grade NF_1100 stays.
            Assert.DoesNotContain(avaliacoes, l => l.StartsWith("\"1P_700\""));
            Assert.Contains(avaliacoes, l => l.StartsWith("\"NF_1100\""));
        }

        [Fact]
        public void Sem_base_de_dados_profissional_a_exportacao_so_leva_o_regular()
        {
            Assert.True(SQL.CanConnectTo(BdItem.Profissional));
            // Pooled SQLite connections keep the file open, so the pools are cleared before the
            // professional database file is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(Path.Combine(Pasta, "Profissional.db"));

            Assert.False(SQL.CanConnectTo(BdItem.Profissional));
            var resultado = GenerateFile.GenerateAllInfoCSV(2024);

            // Only the regular enrolment and pupil remain, and the professional-only outputs are
            // empty strings.
            Assert.Single(Linhas(resultado.Matriculas));
            Assert.Single(Linhas(resultado.Alunos));
            Assert.Equal("", resultado.AvaliacoesPorModuloProfissional);
            Assert.Equal("", resultado.OfertasProfissional);
            Assert.DoesNotContain("PROF_", resultado.Assiduidade + resultado.Avaliacoes + resultado.ProfessoresDisciplinas);
        }

        private static void Secundario_e_segundo_professor()
        {
            SQL.X(BdItem.Regular, "INSERT INTO M_LinhaMatriculaNotasSecundario (FK_LinhaMatriculaNotas, Nota_CIF, Nota_CFD, Nota_CE_1_1, Nota_CE_2) VALUES (700, '8', '12', 14, 12)");
            SQL.X(BdItem.Regular, "INSERT INTO M_OfertaProfessor (FK_OfertaTurno, FK_Professor) VALUES (300, 8)");
            SQL.X(BdItem.Profissional, "INSERT INTO M_ProfessorTurno (FK_OfertaTurno, FK_Professor) VALUES (310, 8)");
        }

        [Fact]
        public void Turnos_com_dois_professores_ou_nenhum_dao_uma_linha_por_avaliacao_e_por_falta()
        {
            Secundario_e_segundo_professor();
            // The first pass runs with two teachers on each shift, the second with none after the
            // deletes. Both passes must give exactly one line for each evaluation and two absence
            // rows, so teachers must not multiply or drop rows.
            for (int vez = 0; vez < 2; vez++) // dois professores no turno, depois nenhum
            {
                var resultado = GenerateFile.GenerateAllInfoCSV(2024);
                string[] avaliacoes = Linhas(resultado.Avaliacoes);

                foreach (var chave in new[] { "1P_700", "1P_710", "CIF_700", "CF_700", "EX1F_1", "EX2F_1", "NF_1100" })
                    Assert.Single(avaliacoes, l => l.StartsWith("\"" + chave + "\","));
                // CIF 8 is expected to end in "0", and CF 12 in "1".
                Assert.EndsWith("\"0\"", avaliacoes.First(l => l.StartsWith("\"CIF_700\",")));
                Assert.EndsWith("\"1\"", avaliacoes.First(l => l.StartsWith("\"CF_700\",")));
                Assert.Equal(2, Linhas(resultado.Assiduidade).Length);
                SQL.X(BdItem.Regular, "DELETE FROM M_OfertaProfessor");
                SQL.X(BdItem.Profissional, "DELETE FROM M_ProfessorTurno");
            }
        }

        [Fact]
        public void Faltas_levam_a_descricao_do_tipo_e_a_hora_do_tempo_profissional()
        {
            string[] faltas = Linhas(GenerateFile.GenerateAllInfoCSV(2024).Assiduidade);

            // Regular absences carry the lesson time 08:15, professional ones the time of their
            // slot, each with the description of its type.
            Assert.Equal("\"REG_800\",\"1\",\"2024\",\"REG_500\",\"Matemática\",\"2024-10-10\",\"08:15\",\"1\",\"Injustificada\"", faltas[0]);
            Assert.Equal("\"PROF_1300\",\"2\",\"2024\",\"PROF_510\",\"Programação\",\"2024-10-11\",\"09:00\",\"4\",\"Justificada\"", faltas[1]);
        }

        [Fact]
        public void Encarregados_levam_codigo_nome_e_sigla_da_mesma_naturalidade()
        {
            string[] encarregados = Linhas(GenerateFile.GenerateAllInfoCSV(2024).EncarregadosEducacao);

            // Each guardian line carries the nationality code and name, and ends with the country
            // initials.
            Assert.StartsWith("\"REG_50\",\"Maria Silva\",\"198000050\",\"Mãe\",\"F\",\"\",\"620\",\"Portuguesa\"", encarregados[0]);
            Assert.EndsWith("\"PT\"", encarregados[0]);
            Assert.StartsWith("\"PROF_60\",\"José Costa\",\"198000060\",\"Pai\",\"M\",\"\",\"76\",\"Brasileira\"", encarregados[1]);
        }

        [Fact]
        public void CsvBuilder_aspas_datas_e_cabecalho_so_na_primeira_tabela_com_linhas()
        {
            // Builds a two-column table from the given rows; with no rows it is empty.
            DataTable Tabela(params object[][] linhas)
            {
                var dt = new DataTable();
                dt.Columns.Add("A", typeof(object));
                dt.Columns.Add("B", typeof(object));
                foreach (var linha in linhas) dt.Rows.Add(linha);
                return dt;
            }

            // The empty table and the null are skipped, and the header comes from the first table
            // that has rows.
            string csv = new CsvBuilder().GetString(true, Tabela(), null, Tabela(new object[] { " \"x\" ", new DateTime(2024, 3, 5, 10, 0, 0) }), Tabela(new object[] { 1.5m, DBNull.Value }));

            // Surrounding spaces are trimmed and quotes doubled, dates become yyyy-MM-dd, 1.5m is
            // written as "1,5" and DBNull becomes an empty field.
            Assert.Equal(new[] { "\"A\",\"B\"", "\"\"\"x\"\"\",\"2024-03-05\"", "\"1,5\",\"\"" }, Linhas(csv));
        }

        [Theory]
        [InlineData("aprovado", 1, 3, "Aprovado")]
        [InlineData("Sem", 2, 3, "Aprovado")]
        [InlineData("Suspenso", 4, 4, "Não Aprovado")]
        [InlineData("Aprovado", 5, 9, "Concluiu")]
        [InlineData("Não Aprovado", 5, 10, "Não concluiu")]
        [InlineData("Aprovado", 3, 1, "Transita")]
        [InlineData("Não Aprovado", 3, 2, "Não Transita")]
        [InlineData("Transita", 3, 1, "Transita")]
        [InlineData("N/A", 1, 5, "N/A")]
        public void Utils_CalculaSituacao_por_nivel_de_ensino(string situacao, int nivel, int codigo, string descricao)
        {
            // Maps a situation text and a teaching level to a code and description. "aprovado"
            // matches regardless of case; level 3 gives Transita or Não Transita, level 5 gives
            // Concluiu or Não concluiu, and N/A passes through with code 5.
            var s = Utils.CalculaSituacao(situacao, nivel);

            Assert.Equal(codigo, s.Codigo);
            Assert.Equal(descricao, s.Descricao);
        }

        [Fact]
        public void Utils_CalculaSituacao_recusa_um_resultado_desconhecido()
        {
            // A result text outside the known set throws ArgumentException instead of returning a
            // default.
            Assert.Throws<ArgumentException>(() => Utils.CalculaSituacao("Talvez", 3));
        }
    }
}
