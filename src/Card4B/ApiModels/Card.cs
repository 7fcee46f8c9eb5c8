/*
 * Card section of the requisition. InovarClientesService sets only CardholderName, so CustomerType
 * serializes as 0 and Type as null.
 */
using Newtonsoft.Json;
using System;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class Card
    {
        [JsonProperty("cardholderName")]
        public string CardholderName { get; set; }
        [JsonProperty("customerType")]
        public int CustomerType { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
