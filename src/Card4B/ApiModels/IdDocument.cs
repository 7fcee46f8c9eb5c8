/*
 * Identity document bound to JSON keys by Newtonsoft.Json. Dates are strings, so serialization
 * passes them through as written without checking or converting any date format.
 */
using Newtonsoft.Json;
using System;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class IdDocument
    {
        [JsonProperty("expirationDate")]
        public string ExpirationDate { get; set; }
        [JsonProperty("issueDate")]
        public string IssueDate { get; set; }
        [JsonProperty("issueLocation")]
        public string IssueLocation { get; set; }
        [JsonProperty("number")]
        public string Number { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("source")]
        public string Source { get; set; }
    }
}
