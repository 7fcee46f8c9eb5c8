/*
 * Describes the JSON body returned by the AGSE WebServices: a numeric status plus an optional list
 * of errors, each with a title and an optional detail.
 */
using RestSharp;
using System.Collections.Generic;
using galnevex.Integrations.Models;
using Newtonsoft.Json;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Tipagem da resposta dos WebServices
    /// </summary>
    public class AGSEExportApiResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        /// <summary>
        /// Null values in the JSON are skipped. Errors therefore stays null when the key is absent
        /// or null, instead of becoming an empty list.
        /// </summary>
        [JsonProperty("errors", NullValueHandling = NullValueHandling.Ignore)]
        public List<AGSEExportApiResponseError> Errors { get; set; }
    }

    public class AGSEExportApiResponseError
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("detail", NullValueHandling = NullValueHandling.Ignore)]
        public string Detail { get; set; }
    }
}
