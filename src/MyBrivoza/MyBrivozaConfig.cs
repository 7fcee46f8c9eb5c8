/*
 * Loads and saves the MyBrivoza integration settings (active flag, base URL and key) through
 * NewModelPersistence under a single key. Every read goes through GetConfig, which rewrites a
 * stored URL that differs from the configured default and saves that change. Because SetConfig
 * also reads through GetConfig first, a URL passed to SetConfig is kept only until the next read.
 */
using InovarServices;
using InovarDal.Utils;
using System;
using System.Configuration;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaConfig
    {
        public bool Ativo { get; set; }
        public string Url { get; set; }
        public string AppKey { get; set; }

        /// <summary>
        /// Evaluated on every access, and falls back to the fixed URL when the MyBrivoza:BaseUrl
        /// app setting is missing.
        /// </summary>
        private static string DefaultUrl => ConfigurationManager.AppSettings["MyBrivoza:BaseUrl"] ?? "https://webapi.municipio.example/Education/";

        private const string ModelPersistenceKey = "MyBrivoza_Config";

        public static MyBrivozaConfig CreateDefaultConfig()
        {
            // If GetApiKey returns null, the null-conditional access leaves AppKey null instead of
            // throwing.
            return SetConfig(GetConfigOrNew(), true, DefaultUrl, galnevex.Services.CredentialManager.Service.GetApiKey(galnevex.Services.CredentialManager.ApiKeyKeys.MYBRIVOZA_AES.Id)?.Key);
        }

        public static MyBrivozaConfig SetConfig(bool ativo, string url, string key)
        {
            return SetConfig(GetConfigOrNew(), ativo, url, key);
        }

        private static MyBrivozaConfig SetConfig(MyBrivozaConfig config, bool ativo, string url, string key)
        {
            if (config == null)
            {
                config = new MyBrivozaConfig();
            }
            config.Ativo = ativo;
            config.AppKey = key;
            config.Url = url;
            NewModelPersistence.SerializeModel(config, ModelPersistenceKey);
            return config;
        }

        public static MyBrivozaConfig GetConfig()
        {
            var config = NewModelPersistence.DeSerializeModel<MyBrivozaConfig>(ModelPersistenceKey);
            // The comparison ignores case, so a stored URL that differs from the default only in
            // letter case is returned as it is and not rewritten.
            if (config != null && !string.Equals(config.Url, DefaultUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                return SetConfig(config, config.Ativo, DefaultUrl, config.AppKey);
            }
            return config;
        }

        private static MyBrivozaConfig GetConfigOrNew()
        {
            var result = GetConfig();
            return result == null ? new MyBrivozaConfig() : result;
        }
    }
}
