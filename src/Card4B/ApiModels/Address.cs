/*
 * Newtonsoft.Json model of a postal address, with camelCase JSON names taken from the attributes.
 * InovarClientesService fills only Street, City, PostalCode and Locality, so the remaining fields
 * serialize as null.
 */
using Newtonsoft.Json;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class Address
    {
        [JsonProperty("city")]
        public string City { get; set; }
        [JsonProperty("county")]
        public string County { get; set; }
        [JsonProperty("district")]
        public string District { get; set; }
        /// <summary>
        /// Floor, number and postal code fields are strings, so their values are passed through as
        /// text and not parsed.
        /// </summary>
        [JsonProperty("floorLetter")]
        public string FloorLetter { get; set; }
        [JsonProperty("floorNumber")]
        public string FloorNumber { get; set; }
        [JsonProperty("locality")]
        public string Locality { get; set; }
        [JsonProperty("number")]
        public string Number { get; set; }
        [JsonProperty("parish")]
        public string Parish { get; set; }
        [JsonProperty("postalCode")]
        public string PostalCode { get; set; }
        [JsonProperty("street")]
        public string Street { get; set; }
    }
}
