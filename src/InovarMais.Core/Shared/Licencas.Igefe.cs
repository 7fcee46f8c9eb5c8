using System.Globalization;

namespace InovarMais.Core.Shared
{
    /// <summary>The states of a licence that the licence server gives.</summary>
    public static partial class LicenseWeb
    {
        public enum State
        {
            /// <summary>Valid, and not in use by another installation.</summary>
            notused,
            used,
            expired,
            invalid
        }
    }

    /// <summary>The country the site runs for, from its culture (pt-PT: Portugal).</summary>
    public static partial class Culture
    {
        public enum Country
        {
            Outro,
            Portugal,
            Angola,
            Mocambique,
            CaboVerde
        }

        public static Country GetCountry()
        {
            switch (CultureInfo.CurrentCulture.Name)
            {
                case "pt-PT": return Country.Portugal;
                case "pt-AO": return Country.Angola;
                case "pt-MZ": return Country.Mocambique;
                case "pt-CV": return Country.CaboVerde;
                default: return Country.Outro;
            }
        }
    }
}
