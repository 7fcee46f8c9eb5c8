/*
 * Caches in a static field whether the professional database has a connection string and answers.
 * Passing recarregar true repeats the check.
 */
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarServices
{
    public static partial class SubSistema
    {
        /// <summary>Whether the school has the professional subsystem: its database is configured and answers.</summary>
        public static bool TemProfissional(bool recarregar)
        {
            // Both conditions are evaluated only on the first call or on request; a database that
            // later becomes reachable stays false until it is reloaded.
            if (recarregar || !_temProfissional.HasValue)
                _temProfissional = System.Configuration.ConfigurationManager.ConnectionStrings[BdItem.Profissional.ToString()] != null && SQL.CanConnectTo(BdItem.Profissional);
            return _temProfissional.Value;
        }

        public static bool TemProfissional()
        {
            return TemProfissional(false);
        }

        private static bool? _temProfissional;
    }
}
