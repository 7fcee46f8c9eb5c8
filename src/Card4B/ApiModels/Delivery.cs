/*
 * Delivery details bound by Newtonsoft.Json: an address, a type string and an entity station
 * number.
 */
using Newtonsoft.Json;
using System;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class Delivery
    {
        [JsonProperty("address")]
        public Address Address { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("entityStation")]
        public int EntityStation { get; set; }

    }
}
