/*
 * Builds the settings a TML API client needs for one school, in either the production or the
 * development environment. Prodution and Develop each fetch the OAuth client key and the
 * service-account login from the credential manager, read the base and token URLs from AppSettings
 * with built-in fallbacks, and fill constants that both environments share. They then overwrite
 * the card customer type and delivery station for the school's NIF through SetEscola.
 * GetCustomerCardType is called afterwards on the finished object to choose the card type for a
 * student, depending on whether the student has a NIF.
 */
using InovarServices;
using System.Configuration;
using galnevex.Services.CredentialManager;
using CredentialService = galnevex.Services.CredentialManager.Service;

namespace galnevex.Integrations.TML
{
    /// <summary>
    /// Configuração de acesso à API da TML e dos tipos de cartão por escola
    /// </summary>
    public class TMLApiConfig
    {
        public string BaseUrl { get; set; }
        public string UrlToken { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Username { get; set; }
        public string UserPwd { get; set; }
        /// <summary>
        /// Returned by GetCustomerCardType for students with a positive NIF.
        /// </summary>
        public int CardCustomerType { get; set; }
        /// <summary>
        /// Returned for students whose NIF is zero or negative. It is set only by the
        /// three-argument SetEscola.
        /// </summary>
        public int CardCustomerTypeSemNIF { get; set; }
        public string CardType { get; set; }
        public string Type { get; set; }
        public string DeliveryType { get; set; }
        public int DeliveryEntityStation { get; set; }
        public int Entity { get; set; }
        public string State { get; set; }

        /// <summary>
        /// Configuração do ambiente de produção para a escola indicada
        /// </summary>
        /// <param name="nifEscola"></param>
        /// <returns></returns>
        public static TMLApiConfig Prodution(string nifEscola)
        {
            // The null-conditional reads below leave ClientId, ClientSecret, Username and UserPwd
            // null when a credential entry is not found, instead of throwing here.
            var apiKey = CredentialService.GetApiKey(ApiKeyKeys.TML_PROD_OAUTH.Id);
            var login = CredentialService.GetLogin(LoginKeys.TML_PROD_SERVICEACCOUNT.Id);

            // CardType, Type, DeliveryType, Entity and State get the same values as in Develop.
            // The URLs use the AppSettings entry when it is present and fall back to the built-in
            // address otherwise.
            var config = new TMLApiConfig
            {
                CardCustomerType = 5934,
                CardType = "CARD_NAVEGANTE_V0",
                Type = "ORIGINAL_NAVE",
                DeliveryType = "RETRIEVE_ORDER_AT_OER_POST",
                DeliveryEntityStation = 745558,
                Entity = 13772,
                State = "ACCEPTED",
                ClientId = apiKey?.Key,
                ClientSecret = apiKey?.Secret,
                BaseUrl = ConfigurationManager.AppSettings["TML:BaseUrl"] ?? "https://pcgi.tmlmobilidade.pt/api/",
                UrlToken = ConfigurationManager.AppSettings["TMLIdp:BaseUrl"] ?? "https://idp.tmlmobilidade.pt/auth/realms/enterprise/protocol/openid-connect",
                Username = login?.Username,
                UserPwd = login?.Password
            };

            // Branches exist for the same eleven NIFs that TMLEscolas lists, so adding a school
            // means updating both places. An unknown NIF keeps CardCustomerType 5934 and
            // DeliveryEntityStation 745558, and CardCustomerTypeSemNIF stays 0.
            if (nifEscola == "600079740")
                config.SetEscola(5934, 12492, 6346);
            else if (nifEscola == NIFs.EscolasAltaTro)
                config.SetEscola(6094, 23791, 6345);
            else if (nifEscola == "600036740")
                config.SetEscola(6198, 23951, 6352);
            else if (nifEscola == "600083772")
                config.SetEscola(6195, 23871, 6355);
            else if (nifEscola == NIFs.CymeRix)
                config.SetEscola(6192, 23811, 6354);
            else if (nifEscola == "600079880")
                config.SetEscola(6189, 23671, 6353);
            else if (nifEscola == "600085279")
                config.SetEscola(6186, 23621, 6349);
            else if (nifEscola == "600079554")
                config.SetEscola(6183, 23551, 6351);
            else if (nifEscola == "600079660")
                config.SetEscola(6180, 23861, 6350);
            else if (nifEscola == "600079732")
                config.SetEscola(6177, 23641, 6348);
            else if (nifEscola == "600080161")
                config.SetEscola(6174, 23581, 6347);

            return config;
        }

        /// <summary>
        /// Configuração do ambiente de desenvolvimento para a escola indicada
        /// </summary>
        /// <param name="nifEscola"></param>
        /// <returns></returns>
        public static TMLApiConfig Develop(string nifEscola)
        {
            var apiKey = CredentialService.GetApiKey(ApiKeyKeys.TML_DEV_OAUTH.Id);
            var login = CredentialService.GetLogin(LoginKeys.TML_DEV_SERVICEACCOUNT.Id);

            // This mirrors Prodution, but it uses the development credential keys, a different
            // customer type and a different default station.
            var config = new TMLApiConfig
            {
                CardCustomerType = 11396,
                CardType = "CARD_NAVEGANTE_V0",
                Type = "ORIGINAL_NAVE",
                DeliveryType = "RETRIEVE_ORDER_AT_OER_POST",
                DeliveryEntityStation = 32452,
                Entity = 13772,
                State = "ACCEPTED",
                ClientId = apiKey?.Key,
                ClientSecret = apiKey?.Secret,
                BaseUrl = ConfigurationManager.AppSettings["TMLDev:BaseUrl"] ?? "https://pcgi-stg.tmlmobilidade.pt/api/",
                UrlToken = ConfigurationManager.AppSettings["TMLDevIdp:BaseUrl"] ?? "https://idp.tmlmobilidade.pt:8845/auth/realms/enterprise/protocol/openid-connect",
                Username = login?.Username,
                UserPwd = login?.Password
            };

            // Only the two-argument SetEscola is used here, so CardCustomerTypeSemNIF stays 0 in
            // this environment, and GetCustomerCardType returns 0 for a student without a NIF.
            if (nifEscola == "600079740")
                config.SetEscola(11476, 12492);
            else if (nifEscola == NIFs.EscolasAltaTro)
                config.SetEscola(11636, 23791);
            else if (nifEscola == "600036740")
                config.SetEscola(11780, 23951);
            else if (nifEscola == "600083772")
                config.SetEscola(11777, 23871);
            else if (nifEscola == NIFs.CymeRix)
                config.SetEscola(11774, 23811);
            else if (nifEscola == "600079880")
                config.SetEscola(11771, 23671);
            else if (nifEscola == "600085279")
                config.SetEscola(11768, 23621);
            else if (nifEscola == "600079554")
                config.SetEscola(11765, 23551);
            else if (nifEscola == "600079660")
                config.SetEscola(11762, 23861);
            else if (nifEscola == "600079732")
                config.SetEscola(11759, 23641);
            else if (nifEscola == "600080161")
                config.SetEscola(11756, 23581);

            return config;
        }

        private void SetEscola(int cardCustomerType, int deliveryEntityStation)
        {
            CardCustomerType = cardCustomerType;
            DeliveryEntityStation = deliveryEntityStation;
        }

        /// <summary>
        /// Applies the two shared fields first and then adds the type used for students without a
        /// NIF.
        /// </summary>
        private void SetEscola(int cardCustomerType, int deliveryEntityStation, int cardCustomerTypeSemNif)
        {
            SetEscola(cardCustomerType, deliveryEntityStation);
            CardCustomerTypeSemNIF = cardCustomerTypeSemNif;
        }

        /// <summary>
        /// Devolver o tipo de cartão consoante o aluno tenha ou não NIF
        /// </summary>
        /// <param name="nif"></param>
        /// <returns></returns>
        public int GetCustomerCardType(int nif)
        {
            // For example, with the Prodution config for NIF 600079740, a NIF of 123 returns 5934
            // and a NIF of 0 returns 6346.
            if (nif > 0)
                return CardCustomerType;

            return CardCustomerTypeSemNIF;
        }
    }
}
