/*
 * Customer record for Newtonsoft.Json. Each property is bound to the JSON key in its attribute,
 * and address, legal representative, ID document and photo are nested objects.
 */
using Newtonsoft.Json;

namespace galnevex.Integrations.Card4B.ApiModels
{
    public class Customer
    {
        [JsonProperty("address")]
        public Address Address { get; set; }
        [JsonProperty("birthDate")]
        public string BirthDate { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        /// <summary>
        /// Typed as int, so the value is written and read as a JSON number.
        /// </summary>
        [JsonProperty("fiscalNumber")]
        public int FiscalNumber { get; set; }
        [JsonProperty("gender")]
        public string Gender { get; set; }
        [JsonProperty("legalRepresentative")]
        public LegalRepresentative LegalRepresentative { get; set; }
        [JsonProperty("idDocument")]
        public IdDocument IdDocument { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("photo")]
        public Photo Photo { get; set; }
        [JsonProperty("cellphone")]
        public string CellPhone { get; set; }
        /// <summary>
        /// Bound to the key "phone" regardless of the property name.
        /// </summary>
        [JsonProperty("phone")]
        public string Telefone { get; set; }

    }
}
