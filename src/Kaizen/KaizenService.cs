/*
 * Builds a password-protected zip of a school year's data for Kaizen and caches it in the files
 * repository. The cache key is made from the year and two version strings. GetFile returns the
 * cached zip and builds and saves it only on a cache miss. GenerateKaizenFiles removes older
 * entries for the year and always rebuilds the zip. Both do nothing unless the Kaizen config is
 * active and has a non-blank file password. Before zipping, a transformer handed to
 * Kstk.GenerateFile removes columns from the Alunos, Professores, Matriculas and EE tables.
 */
using System;
using System.IO;
using System.Linq;
using InovarDal.Utils;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.GLOBAL_;
using InovarServices.EnsinoBasico;
using InovarServices.DALDTOs;

namespace galnevex.Integrations.Kaizen
{
    public class KaizenService
    {
        private const string Versao = "v1";
        /// <summary>
        /// Example: year 2023 gives "Kaizen#2023#v1#" followed by Kstk.GenerateFile.Versao. A
        /// change to either version string makes GetFile miss the cache and rebuild the zip.
        /// </summary>
        static string BuildKey(int anoLetivo)
        {
            return $"Kaizen#{anoLetivo}#{Versao}" +
                $"#{Kstk.GenerateFile.Versao}";
        }
        static string BuildOldKey(int anoLetivo)
        {
            return $"Kaizen#{anoLetivo}";
        }

        private static void DeleteOldFiles(int anoLetivo)
        {
            // Any failure during cleanup is swallowed, so GenerateKaizenFiles still goes on to
            // build and save the new zip.
            try
            {
                // Deletes every file named Kaizen whose ID starts with the old-style prefix
                // "Kaizen#<year>", except the current key. This removes entries saved under
                // earlier versions for that year.
                var sql = @"DELETE from Ficheiros Where ID <> @key AND ID Like @oldKey AND nome ='Kaizen'";
                var pKey = SQL.Parameter<string>("key", BuildKey(anoLetivo));
                var pOldKey = SQL.Parameter<string>("oldKey", BuildOldKey(anoLetivo) + "%");

                SQL.X(InovarMais.Core.Shared.BdItem.RepositorioFicheiros, sql, pKey, pOldKey);
            }
            catch { }
        }

        public static byte[] GetFile(int anoLetivo)
        {
            // The user and IP arguments are not used on the read path, so empty strings are
            // passed.
            var config = KaizenPermissao.GetConfig("", "");
            // Returns null when the connection is inactive or has no password, so callers must
            // handle a missing file.
            if (!config.Ativo) return null;
            if (string.IsNullOrWhiteSpace(config.FilePwd)) return null;


            var file = FilesService.GetFile(BuildKey(anoLetivo));

            // An empty ID means nothing is stored under the current key. The zip is built and
            // saved, then read back from the store, so the bytes returned come from the saved
            // record.
            if (string.IsNullOrEmpty(file.ID))
            {
                BuildAndSaveZipFile(anoLetivo, config);
                file = FilesService.GetFile(BuildKey(anoLetivo));
            }
            return file.File;
        }
        public static void GenerateKaizenFiles(int anoLetivo)
        {
            var config = KaizenPermissao.GetConfig("", "");
            if (!config.Ativo) return;
            if (string.IsNullOrWhiteSpace(config.FilePwd)) return;
            // Cleanup runs first. The current key is excluded from the delete, so only entries
            // from earlier versions for the year are removed.
            DeleteOldFiles(anoLetivo);
            BuildAndSaveZipFile(anoLetivo, config);
        }

        static void BuildAndSaveZipFile(int anoLetivo, KaizenPermissao.KaizenConfig conf)
        {

            // Receives each table with its name, matched case-insensitively. Alunos and EE lose
            // every column whose name contains a listed fragment. Professores keeps only three
            // named columns. Matriculas loses its VALOR_ columns. Any other table is returned
            // unchanged.
            Func<System.Data.DataTable, string, System.Data.DataTable> transf = (dt, n) =>
              {
                  if (n.Equals("Alunos", StringComparison.OrdinalIgnoreCase))
                  {
                      return Kstk.Utils.RemoveColumnsThatContains(dt, "NACIONALIDADE_", "NATURALIDADE_", "MORADA_", "_SEG_SOCIAL", "MAIL_ALUNO", "TELEFONE_ALUNO");
                  }
                  if (n.Equals("Professores", StringComparison.OrdinalIgnoreCase))
                  {
                      return Kstk.Utils.RemoveColumnsExcept(dt, new[] { "ERPPK_PROF", "NOME_PROF", "GRUPO_DOCENCIA" }.ToList());
                  }
                  if (n.Equals("Matriculas", StringComparison.OrdinalIgnoreCase))
                  {
                      return Kstk.Utils.RemoveColumnsThatContains(dt, "VALOR_");
                  }
                  if (n.Equals("EE", StringComparison.OrdinalIgnoreCase))
                  {
                      return Kstk.Utils.RemoveColumnsThatContains(dt, "NATURALIDADE_", "MORADA_", "_SEG_SOCIAL", "MAIL_EE", "TELEFONE_EE");
                  }
                  return dt;
              };



            // The configured file password and the transformer are passed to the shared zip
            // generator.
            var zip = Kstk.GenerateFile.GenerateZipFile(anoLetivo, true, conf.FilePwd, transf);

            var file = new Ficheiro
            {
                ID = BuildKey(anoLetivo),
                Nome = "Kaizen",
                File = zip
            };
            FilesService.SaveFile(file);

        }



    }
}
