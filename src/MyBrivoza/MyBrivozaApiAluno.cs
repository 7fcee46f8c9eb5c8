/*
 * Describes one card request record sent to MyBrivoza. The client serializes lists of these to
 * JSON, encrypts them and posts them in batches of five.
 */
using System;
using Newtonsoft.Json;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaApiAluno
    {
        /// <summary>
        /// Left out of the JSON but kept in memory, so the client can tie each result log and
        /// database update back to the local entity row.
        /// </summary>
        [JsonIgnore]
        public int IdEntidade;
        public string NameOnCard { get; set; }
        
        /// <summary>
        /// Compared with the CustomerID the service returns; a difference triggers the local and
        /// SIGE updates, and second-copy requests drop records where this is blank.
        /// </summary>
        public string BrivozaID { get; set; }
        public string NIF { get; set; }
        public MyBrivozaApiDocIdent IdentificationDocument { get; set; }
        public MyBrivozaApiName Name { get; set; }
        public MyBrivozaApiAddress Address { get; set; }
        public string EmailAddress { get; set; }
        public DateTime BirthDate { get; set; }
        public string PhoneNumber { get; set; }
     
        public string CardPhoto { get; set; }
        public int DeliveryLocalTypeID { get; set; }

        public bool Buscas { get; set; }
        public bool Bicas { get; set; }
        public int GenderTypeID { get; set; }

        public int RequestTypeID { get; set; }

        /// <summary>
        /// O email dos pais ou encarregado de educação 
        /// </summary>
        public string ParentEmailAddress { get; set; }

        /// <summary>
        /// O telefone dos pais ou encarregado de educação
        /// </summary>
        public string ParentPhoneNumber { get; set; }

        public int ProcessNumber { get; set; }

        public int CardEntityTypeID { get; set; }
    }
}
