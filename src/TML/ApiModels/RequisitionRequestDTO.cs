using Newtonsoft.Json;

namespace galnevex.Integrations.TML.ApiModels
{
    // The TML PCGI requisition: the Card4B model set (same classes and JSON names), with the fiscal number optional
    // (null for a pupil without NIF) and the pupil's id kept out of the JSON.
    public class RequisitionRequestDTO
    {
        /// <summary>
        /// The JSON names here must match the PCGI contract. Renaming a C# property is harmless,
        /// but changing a JsonProperty value changes the wire format.
        /// </summary>
        [JsonProperty("card")]
        public Card Card { get; set; }
        [JsonProperty("customer")]
        public Customer Customer { get; set; }
        [JsonProperty("delivery")]
        public Delivery Delivery { get; set; }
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

        /// <summary>The pupil the request is for (kept out of the JSON).</summary>
        [JsonIgnore]
        private int IdAluno { get; set; }

        /// <summary>
        /// IdAluno is private and marked JsonIgnore, so the pupil id never reaches the request body
        /// or the stored EnvioJson. This method and GetIdAluno are the only way in and out.
        /// </summary>
        public void SetIdAluno(int idAluno)
        {
            IdAluno = idAluno;
        }

        public int GetIdAluno()
        {
            return IdAluno;
        }
    }

    /// <summary>
    /// PCGI customer. Only the fiscal number differs from the shared Card4B model.
    /// </summary>
    public class Customer
    {
        [JsonProperty("address")]
        public Address Address { get; set; }
        [JsonProperty("birthDate")]
        public string BirthDate { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        /// <summary>
        /// Nullable so that a pupil without a NIF can be sent with this field set to null, rather
        /// than 0.
        /// </summary>
        [JsonProperty("fiscalNumber")]
        public int? FiscalNumber { get; set; }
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
        /// The property is named Telefone in code but goes out as "phone".
        /// </summary>
        [JsonProperty("phone")]
        public string Telefone { get; set; }

    }

    // The parts that are the same in both models are the Card4B classes.
    public class Card : Card4B.ApiModels.Card { }
    /// <summary>
    /// Declared in this namespace so that the DTO's property types resolve here. Fields and JSON
    /// names come from the Card4B base classes.
    /// </summary>
    public class Address : Card4B.ApiModels.Address { }
    public class IdDocument : Card4B.ApiModels.IdDocument { }
    public class Photo : Card4B.ApiModels.Photo { }
    public class LegalRepresentative : Card4B.ApiModels.LegalRepresentative { }
    public class Delivery : Card4B.ApiModels.Delivery { }
    public class Institution : Card4B.ApiModels.Institution { }
    public class Consent : Card4B.ApiModels.Consent { }

    /// <summary>The PCGI's answer to an accepted requisition.</summary>
    public class RequisitionResponseDTO
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("customerId")]
        public string CustomerId { get; set; }
    }
}

namespace galnevex.Integrations.TML.ApiModels.ApiResponses
{
    /// <summary>The PCGI's error: its code and cause.</summary>
    public class ApiError
    {
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("cause")]
        public string Cause { get; set; }
    }

    /// <summary>A PCGI call's result: the value, or the error.</summary>
    public class ApiResult<T>
    {
        /// <summary>
        /// BuildResponse checks Error before Value. When both are null, the requisition is recorded
        /// as neither an error nor a response.
        /// </summary>
        public T Value { get; set; }
        public ApiError Error { get; set; }
    }
}
