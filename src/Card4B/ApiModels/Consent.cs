/*
 * Four consent flags written as JSON booleans. InovarClientesService does not assign Consent, so
 * its requisitions carry a null consent object.
 */
using Newtonsoft.Json;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class Consent
    {
        [JsonProperty("serviceInformation")]
        public bool ServiceInformation { get; set; }
        [JsonProperty("profileAnalysis")]
        public bool ProfileAnalysis { get; set; }
        [JsonProperty("surveys")]
        public bool Surveys { get; set; }
        [JsonProperty("newsletter")]
        public bool Newsletter { get; set; }
    }
}
