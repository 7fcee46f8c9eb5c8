/*
 * Caches the export zip for a school year in the file store, under a key that includes
 * GenerateFile.Versao. GetKSTKFiles returns the stored file and builds it on first request.
 * GenerateKSTKFiles deletes that year's files stored under other keys, then saves a fresh zip.
 */
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.DALDTOs;
using System;
using System.Data.SqlClient;

namespace galnevex.Integrations.Kstk
{
    public class KstkService
    {
        public string BuildKey(int anoLetivo)
        {
            return $"KSTK#{anoLetivo}#{GenerateFile.Versao}";
        }
        private String BuildOldKey(int anoLetivo)
        {
            return $"KSTK#{anoLetivo}";
        }
        private void DeleteOldFiles(int anoLetivo)
        {
            try
            { 
                // Removes rows whose ID starts with the bare year key but differs from the current
                // key, which clears files saved under an earlier Versao. Any error is swallowed,
                // so generation still runs.
                string query = $"DELETE from Ficheiros Where ID <> @key AND ID Like @oldKey AND nome ='KSTK'";
                SQL.X(
                    BdItem.Geral,
                    query,
                    SQL.Parameter("key", BuildKey(anoLetivo)),
                    SQL.Parameter("oldKey", BuildOldKey(anoLetivo) + "%")
                );
            }
            catch { }
            
        }
        public byte[] GetKSTKFiles( int anoLetivo )
        {
            var lFicheiro = InovarServices.GLOBAL_.FilesService.GetFile(BuildKey(anoLetivo));

            // An empty ID means nothing is stored under the current key, so the file is generated
            // and then read back once.
            if (string.IsNullOrEmpty(lFicheiro.ID))
            {
                GenerateKSTKFiles(anoLetivo);
                lFicheiro = InovarServices.GLOBAL_.FilesService.GetFile(BuildKey(anoLetivo));
            }
            
            return lFicheiro.File;
        }
        public void GenerateKSTKFiles(int anoLetivo)
        {
            DeleteOldFiles(anoLetivo);
            BuildAndSaveZipFile(anoLetivo);
        }
        private void BuildAndSaveZipFile(int anoLetivo)
        {
            var file = GenerateFile.GenerateZipFile(anoLetivo);
            InovarServices.GLOBAL_.FilesService.SaveFile(new Ficheiro { ID = BuildKey(anoLetivo), Nome = "KSTK", File = file });
        }
    }
}
