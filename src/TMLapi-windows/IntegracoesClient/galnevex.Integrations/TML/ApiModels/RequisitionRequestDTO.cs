using Newtonsoft.Json;

namespace galnevex.Integrations.TML.ApiModels
{
    // The TML PCGI requisition: the Card4B model set (same classes and JSON names), with the fiscal number optional
    // (null for a pupil without NIF) and the pupil's id kept out of the JSON.
    public class RequisitionRequestDTO
    {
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

        public void SetIdAluno(int idAluno)
        {
            IdAluno = idAluno;
        }

        public int GetIdAluno()
        {
            return IdAluno;
        }
    }

    public class Card
    {
        [JsonProperty("cardholderName")]
        public string CardholderName { get; set; }
        [JsonProperty("customerType")]
        public int CustomerType { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
    }

    public class Customer
    {
        [JsonProperty("address")]
        public Address Address { get; set; }
        [JsonProperty("birthDate")]
        public string BirthDate { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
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
        [JsonProperty("phone")]
        public string Telefone { get; set; }

    }

    public class Address
    {
        [JsonProperty("city")]
        public string City { get; set; }
        [JsonProperty("county")]
        public string County { get; set; }
        [JsonProperty("district")]
        public string District { get; set; }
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

    public class Delivery
    {
        [JsonProperty("address")]
        public Address Address { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("entityStation")]
        public int EntityStation { get; set; }

    }

    public class Institution
    {
        [JsonProperty("address")]
        public Address Address { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class Consent
    {
        [JsonProperty("serviceInformation")]
        public bool ServiceInformation { get; set; }
        [JsonProperty("profileAnalysis")]
        public bool ProfileAnalysis { get; set; }
        [JsonProperty("surveys")]
        public bool Surveys { get; set; }
        [JsonProperty("newsletter")]
        public bool Newsletter { get; set; }
    }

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
        public T Value { get; set; }
        public ApiError Error { get; set; }
    }
}
