using System.Configuration;

namespace galnevex.Services.CredentialManager
{
    /// <summary>The credential store: the host's appSettings "Credencial:&lt;Id&gt;:Key|Secret|Username|Password".</summary>
    public static partial class Service
    {
        /// <summary>The API key (and secret) of the id, or null when the store has none.</summary>
        public static ApiKey GetApiKey(string id)
        {
            var key = Ler(id, "Key");
            return key == null ? null : new ApiKey { Key = key, Secret = Ler(id, "Secret") };
        }

        /// <summary>The login of the id, or null when the store has none.</summary>
        public static Login GetLogin(string id)
        {
            var username = Ler(id, "Username");
            return username == null ? null : new Login { Username = username, Password = Ler(id, "Password") };
        }

        private static string Ler(string id, string campo)
        {
            return ConfigurationManager.AppSettings["Credencial:" + id + ":" + campo];
        }
    }

    public class ApiKey
    {
        public string Key { get; set; }
        public string Secret { get; set; }
    }

    public class Login
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>The id of a stored credential.</summary>
    public class CredentialKey
    {
        public CredentialKey(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }

    public static partial class ApiKeyKeys
    {
        public static readonly CredentialKey MYBRIVOZA_AES = new CredentialKey("MYBRIVOZA_AES");
        public static readonly CredentialKey TML_PROD_OAUTH = new CredentialKey("TML_PROD_OAUTH");
        public static readonly CredentialKey TML_DEV_OAUTH = new CredentialKey("TML_DEV_OAUTH");
    }

    public static partial class LoginKeys
    {
        public static readonly CredentialKey TML_PROD_SERVICEACCOUNT = new CredentialKey("TML_PROD_SERVICEACCOUNT");
        public static readonly CredentialKey TML_DEV_SERVICEACCOUNT = new CredentialKey("TML_DEV_SERVICEACCOUNT");
    }
}
