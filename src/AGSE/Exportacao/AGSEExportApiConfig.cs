/*
 * Holds the base address and credentials used for every AGSE WebService call, with one factory
 * method per environment. Both factories read the AGSE:BaseUrl app setting first, so a configured
 * value overrides the built-in default in either environment. The credentials are not filled here;
 * AGSEExportApiService's constructor or whoever builds the config sets them.
 */
namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Configuração para acesso aos WebServices da AGSE
    /// </summary>
    public class AGSEExportApiConfig
    {
        /// <summary>
        /// Ambiente Development:
        /// https://apiqua.edu.gov.pt:4443/educonnect
        /// Ambiente Production:
        /// https://api.edu.gov.pt:443/educonnect
        /// </summary>
        public string BaseUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Returns a new instance on each call, so setting the credentials on it does not affect
        /// other callers.
        /// </summary>
        public static AGSEExportApiConfig Development()
        {
            return new AGSEExportApiConfig()
            {
                BaseUrl = System.Configuration.ConfigurationManager.AppSettings["AGSE:BaseUrl"] ?? "https://apiqua.edu.gov.pt:4443/educonnect",
                Username = "",
                Password = ""
            };
        }

        public static AGSEExportApiConfig Production()
        {
            return new AGSEExportApiConfig()
            {
                BaseUrl = System.Configuration.ConfigurationManager.AppSettings["AGSE:BaseUrl"] ?? "https://api.edu.gov.pt:443/educonnect",
                Username = "",
                Password = ""
            };
        }
    }
}
