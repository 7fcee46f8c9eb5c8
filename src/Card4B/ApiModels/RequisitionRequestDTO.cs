/*
 * Root body of a Card4B card requisition, with camelCase JSON names taken from the attributes.
 * InovarClientesService.GetDadosCard4B fills only Card and Customer, copying them from the TML
 * model, so in that flow Entity serializes as 0 and the other members as null.
 */
using Newtonsoft.Json;
using System;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class RequisitionRequestDTO
    {
        [JsonProperty("card")]
        public Card Card { get; set; }
        [JsonProperty("customer")]
        public Customer Customer { get; set; }
        [JsonProperty("delivery")]
        public Delivery Delivery { get; set; }
        /// <summary>
        /// Entity is a non-nullable int, so an unset value is sent as 0 rather than omitted.
        /// </summary>
        [JsonProperty("entity")]
        public int Entity { get; set; }
        [JsonProperty("institution")]
        public Institution Institution { get; set; }
        [JsonProperty("consent")]
        public Consent Consent { get; set; }
        [JsonProperty("customerId")]
        public string CustomerId { get; set; }
        [JsonProperty("customerExternalId")]
        public string CustomerExternalId { get; set; }
        [JsonProperty("notes")]
        public string Notes { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
    }
}
