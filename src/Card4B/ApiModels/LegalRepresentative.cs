/*
 * Legal representative bound by Newtonsoft.Json: name, email and phone strings plus a nested
 * identity document object.
 */
using Newtonsoft.Json;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class LegalRepresentative
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("phone")]
        public string Phone { get; set; }
        [JsonProperty("idDocument")]
        public IdDocument IdDocument { get; set; }
    }
}
