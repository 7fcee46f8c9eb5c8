using RestSharp;
using galnevex.Integrations.Models;
using Newtonsoft.Json;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Envelope da resposta dos WebServices
    /// </summary>
    public class AGSEExportApiResult
    {
        /// <summary>
        /// Keeps the HTTP response beside the parsed body for status and content checks.
        /// </summary>
        public IRestResponse RawResponse { get; set; }
        public AGSEExportApiResponse ParsedResponse { get; set; }
    }
}
