using System;
using System.Globalization;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao
{
    public static class IgefeDateHelper
    {
        /// <summary>
        /// Converts an ISO date "yyyy-MM-dd" to IGEFE format "dd-MM-yyyy".
        /// Returns empty string if input is null, empty, or unparseable.
        /// </summary>
        public static string ToDdMmYyyy(string isoDate)
        {
            if (string.IsNullOrEmpty(isoDate)) return "";
            if (!DateTime.TryParseExact(isoDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return "";
            // InvariantCulture keeps the Gregorian calendar and digits fixed whatever the thread
            // culture is.
            return dt.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts an ISO datetime "yyyy-MM-ddTHH:mm:ss" to IGEFE format "dd-MM-yyyy HH:mm".
        /// Returns empty string if input is null, empty, or unparseable.
        /// </summary>
        public static string ToDdMmYyyyHhMm(string isoDateTime)
        {
            if (string.IsNullOrEmpty(isoDateTime)) return "";
            // The exact pattern rejects fractional seconds, a trailing "Z" or an offset, so such
            // values yield "".
            if (!DateTime.TryParseExact(isoDateTime, "yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return "";
            // Seconds are dropped, not rounded: 14:07:59 becomes 14:07.
            return dt.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
