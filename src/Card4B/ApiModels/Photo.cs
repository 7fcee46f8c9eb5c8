/*
 * Photo payload bound to JSON keys by Newtonsoft.Json, with the same six string keys as Document.
 * Data is carried as a plain string, with no conversion here.
 */
using Newtonsoft.Json;
using System;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class Photo
    {
        [JsonProperty("data")]
        public string Data { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("format")]
        public string Format { get; set; }
        [JsonProperty("source")]
        public string Source { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
