/*
 * Tests for the Kaizen integration: the on/off setting with its API key and file password, the
 * audit log of changes to it, and the password-protected export zip. That zip is built from the
 * KSTK export with columns removed and is stored in FilesService under a versioned ID. GetFile
 * hands back the stored zip until GenerateKaizenFiles rebuilds it and removes older versions.
 */
using System;
using System.IO;
using System.Linq;
using galnevex.Integrations.Kaizen;
using ICSharpCode.SharpZipLib.Zip;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using InovarServices.GLOBAL_;
using Xunit;

namespace galnevex.Integrations.Tests
{
    public class KaizenTests : BaseDados
    {
        /// <summary>
        /// Reads one entry of a password-protected zip as text.
        /// </summary>
        private static string Entrada(byte[] zip, string nome, string password)
        {
            using (var ficheiro = new ZipFile(new MemoryStream(zip)) { Password = password })
            using (var reader = new StreamReader(ficheiro.GetInputStream(ficheiro.GetEntry(nome))))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Counts the audit rows written when the Kaizen authorisation changes.
        /// </summary>
        private static int Logs() => SQL.Q(BdItem.Regular, "SELECT Accao FROM Logs WHERE Accao = 'AUTORIZACAO LIGACAO Kaizen'").Rows.Count;

        [Fact]
        public void KaizenPermissao_guarda_a_configuracao_e_regista_so_as_alteracoes()
        {
            var config = KaizenPermissao.GetConfig("admin", "10.0.0.1");
            Assert.False(config.Ativo);
            Assert.Equal("", KaizenPermissao.GetApiKeyIfAtivo("admin", "10.0.0.1"));

            // The key is expected as 64 lowercase hex characters and the file password as 32.
            string key = KaizenPermissao.GenerateKey(), pwd = KaizenPermissao.GenerateFilePwd();
            Assert.Matches("^[0-9a-f]{64}$", key);
            Assert.Matches("^[0-9a-f]{32}$", pwd);

            KaizenPermissao.SetConfig(config, true, key, pwd, "admin", "10.0.0.1");
            // Saving the same active settings twice must add only one log row.
            KaizenPermissao.SetConfig(KaizenPermissao.GetConfig("admin", "10.0.0.1"), true, key, pwd, "admin", "10.0.0.1");

            Assert.Equal(key, KaizenPermissao.GetApiKeyIfAtivo("admin", "10.0.0.1"));
            Assert.Equal(pwd, KaizenPermissao.GetConfig("admin", "10.0.0.1").FilePwd);
            Assert.Equal(1, Logs());

            // Turning Kaizen off must clear both the key and the password and add a second log
            // row.
            KaizenPermissao.SetConfig(KaizenPermissao.GetConfig("admin", "10.0.0.1"), false, key, pwd, "admin", "10.0.0.1");
            var desligado = KaizenPermissao.GetConfig("admin", "10.0.0.1");
            Assert.Equal(("", ""), (desligado.ApiKey, desligado.FilePwd));
            Assert.Equal("", KaizenPermissao.GetApiKeyIfAtivo("admin", "10.0.0.1"));
            Assert.Equal(2, Logs());
        }

        [Fact]
        public void GetFile_so_com_kaizen_ativo_e_password_da_o_zip_kstk_filtrado()
        {
            // No file is expected while Kaizen is off or while the file password is empty.
            Assert.Null(KaizenService.GetFile(2024));
            KaizenPermissao.SetConfig(KaizenPermissao.GetConfig("", ""), true, "chave", "", "admin", "::1");
            Assert.Null(KaizenService.GetFile(2024));
            KaizenPermissao.SetConfig(KaizenPermissao.GetConfig("", ""), true, "chave", "pwd-kaizen", "admin", "::1");

            byte[] zip = KaizenService.GetFile(2024);

            // The zip must be stored under this versioned ID; the CSVs drop e-mail, address and
            // VALOR_ columns.
            Assert.Equal(zip, FilesService.GetFile("Kaizen#2024#v1#v13").File);
            string alunos = Entrada(zip, "aluno.csv", "pwd-kaizen");
            Assert.StartsWith("\"ERPPK_ALUNO\",\"NR_ALUNO\",\"NOME_ALUNO\",\"NIF_ALUNO\",\"SEXO_ALUNO\",\"DATA_NASC_ALUNO\",\"COD_FORM_ACADEMICA_MAE\"", alunos);
            Assert.DoesNotContain("MAIL_ALUNO", alunos);
            Assert.Equal("\"ERPPK_PROF\",\"NOME_PROF\",\"GRUPO_DOCENCIA\"", Entrada(zip, "professor.csv", "pwd-kaizen").Split(Environment.NewLine)[0]);
            Assert.DoesNotContain("VALOR_", Entrada(zip, "matricula.csv", "pwd-kaizen"));
            string encarregados = Entrada(zip, "encedu.csv", "pwd-kaizen").Split(Environment.NewLine)[0];
            Assert.DoesNotContain("MORADA_", encarregados);
            Assert.DoesNotContain("MAIL_EE", encarregados);
            Assert.Contains("NOME_EE", encarregados);

            SQL.X(BdItem.Ident, "UPDATE I_IdentAluno SET NOME = 'Ana Sousa' WHERE PK_IdentAluno = 1");
            // After a data change the stored zip is still returned; only GenerateKaizenFiles
            // rebuilds it, and the older v0 entry is then gone, reported by FilesService as an
            // empty ID.
            Assert.Equal(zip, KaizenService.GetFile(2024));
            FilesService.SaveFile(new Ficheiro { ID = "Kaizen#2024#v0", Nome = "Kaizen", File = new byte[] { 1 } });

            KaizenService.GenerateKaizenFiles(2024);

            Assert.Contains("Ana Sousa", Entrada(KaizenService.GetFile(2024), "aluno.csv", "pwd-kaizen"));
            Assert.Equal("", FilesService.GetFile("Kaizen#2024#v0").ID);
        }
    }
}
