using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarServices
{
    public static partial class SubSistema
    {
        /// <summary>Whether the school has the regular subsystem: its database is configured and answers.</summary>
        public static bool TemRegular()
        {
            // Computed once and kept for the process; there is no reload flag here.
            if (!_temRegular.HasValue)
                _temRegular = System.Configuration.ConfigurationManager.ConnectionStrings[BdItem.Regular.ToString()] != null && SQL.CanConnectTo(BdItem.Regular);
            return _temRegular.Value;
        }

        private static bool? _temRegular;
    }
}
