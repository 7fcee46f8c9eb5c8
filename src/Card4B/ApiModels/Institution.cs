/*
 * Institution bound by Newtonsoft.Json: a nested address object plus type and name strings.
 */
using Newtonsoft.Json;
using System;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class Institution
    {
        [JsonProperty("address")]
        public Address Address { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
