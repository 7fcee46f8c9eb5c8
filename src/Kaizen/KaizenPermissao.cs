/*
 * Stores the Kaizen connection settings (an active flag, an API key and a file password) as one
 * persisted model under a fixed key. Reads go through GetConfigOrNew, so callers always get an
 * instance and never null. SetConfig saves the model on every call, clears the key and the
 * password when the connection is being deactivated, and writes a LogService entry only when a
 * value differs from the stored one. GenerateKey and GenerateFilePwd give random lowercase hex
 * strings built from GUIDs, for use as those values.
 */
using System;
using InovarDal.Utils;
using InovarServices.EnsinoBasico;

namespace galnevex.Integrations.Kaizen
{
    public class KaizenPermissao
    {
        private const string ModelPersistenceKey = "Kaizen_Config";

        public class KaizenConfig
        {
            public bool Ativo { get; set; }
            public string ApiKey { get; set; }
            public string FilePwd { get; set; }
        }
        /// <summary>
        /// Joins two GUIDs in "N" format, giving a 64-character lowercase hex string.
        /// GenerateFilePwd uses one GUID, giving 32 characters.
        /// </summary>
        public static string GenerateKey()
        {
            return
                 System.Guid.NewGuid().ToString("N").ToLower() +
                 System.Guid.NewGuid().ToString("N").ToLower();
        }
        public static string GenerateFilePwd()
        {
            return System.Guid.NewGuid().ToString("N").ToLower();
        }

        public static string GetApiKeyIfAtivo(string UtilizadorLOG, string IP)
        {
            var k = GetConfigOrNew(UtilizadorLOG, IP);
            if (!k.Ativo) return string.Empty;
            return k.ApiKey;
        }


        
        public static KaizenConfig GetConfig(string UtilizadorLOG, string IP)
        {
            return GetConfigOrNew(UtilizadorLOG, IP);
        }
        public static void SetConfig(KaizenConfig cfig, bool ativo, string key, string filePwd, string UtilizadorLOG, string IP)
        {
            // Computed before the fields are overwritten. After the assignments below, this
            // comparison would always find the values equal.
            bool houveAlteracao = cfig.Ativo != ativo || cfig.ApiKey != key || cfig.FilePwd != filePwd;

            cfig.Ativo = ativo;
            // When inactive, the key and the password are stored as empty strings, so
            // GetApiKeyIfAtivo and the file generation find nothing usable.
            cfig.ApiKey = ativo ? key : "";
            cfig.FilePwd = ativo ? filePwd : "";

            NewModelPersistence.SerializeModel(cfig, ModelPersistenceKey);

            // The model is persisted even when nothing changed. Only the audit log entry is
            // skipped.
            if (!houveAlteracao) return;

            new LogService(UtilizadorLOG, IP).SetLog($"AUTORIZACAO LIGACAO Kaizen", $"Autorizou: {ativo}");
        }
        private static KaizenConfig GetConfigOrNew(string UtilizadorLOG, string IP)
        {
            var cfig = NewModelPersistence.DeSerializeModel<KaizenConfig>(ModelPersistenceKey);
            // No stored model yet: a default instance is returned, with Ativo false and null
            // strings, so every caller treats the connection as disabled.
            if (cfig == null)
            {
                cfig = new KaizenConfig();
            }
            return cfig;
        }
    }
}
