using System.Configuration;
using IgefeLIB.Models;

namespace IgefeLIB.Services
{
    /// <summary>The credential store: the user name and password of each program, from the settings
    /// (<c>Credenciais:&lt;Programa&gt;[:Testes]:UserName</c> and <c>...:Password</c>).</summary>
    public static partial class CredentialManager
    {
        public static Credenciais GetCredencialPrograma(Credenciais.Programa programa, bool testes)
        {
            string prefixo = "Credenciais:" + programa + (testes ? ":Testes" : "") + ":";
            return new Credenciais
            {
                UserName = ConfigurationManager.AppSettings[prefixo + "UserName"] ?? "",
                Password = ConfigurationManager.AppSettings[prefixo + "Password"] ?? ""
            };
        }
    }
}
