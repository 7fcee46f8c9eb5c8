/*
 * Builds the header dictionaries that carry request metadata and credentials for the AGSE exports.
 * Schedule headers hold the correlation ID, organizational unit, software name and version, export
 * date, and the config's username and password. Lesson headers add the school year and the month
 * on top of those. Each call returns a new dictionary, so callers can add to it freely.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Builder dos headers necessários das exportações da AGSE via WebServices
    /// </summary>
    public static class AGSEExportApiHeaders
    {
        public static Dictionary<string, string> BuildScheduleHeaders(
            AGSEExportApiConfig config,
            string organizationUnit,
            string swName,
            string swVersion,
            string correlationId,
            DateTime exportDate)
        {
            // The export date is formatted as yyyy-MM-dd through
            // LessonMappingHelpers.ApiDateFormat, so its time of day is dropped.
            return new Dictionary<string, string>()
            {
                {"X-Correlation-ID", correlationId},
                {"organizationalUnit", organizationUnit},
                {"swName", swName},
                {"swVersion", swVersion},
                {"exportDate", exportDate.ToString(LessonMappingHelpers.ApiDateFormat)},
                {"username", config.Username},
                {"password", config.Password}
            };
        }

        public static Dictionary<string, string> BuildLessonHeaders(
            AGSEExportApiConfig config,
            string organizationUnit,
            string swName,
            string swVersion,
            string correlationId,
            DateTime exportDate,
            int anoLetivo,
            int month)
        {
            var headers = BuildScheduleHeaders(
                config,
                organizationUnit,
                swName,
                swVersion,
                correlationId,
                exportDate);

            // Add throws if the key already exists, but the schedule headers set neither key, so
            // this succeeds. The month is not zero-padded, e.g. 3 is sent as "3".
            headers.Add("schoolYear", BuildSchoolYear(anoLetivo));
            headers.Add("month", month.ToString());

            return headers;
        }

        /// <summary>
        /// ex. 2025 -> "25-26"
        /// </summary>
        public static string BuildSchoolYear(int anoLetivo)
        {
            // Takes the last two digits of a four-digit year: 2025 gives "25" and 2026 gives "26",
            // so the result is "25-26", while 2099 gives "99-00". A year with fewer than four
            // digits makes Substring throw ArgumentOutOfRangeException.
            string anoInicio = anoLetivo.ToString().Substring(2, 2);
            string anoFim = (anoLetivo + 1).ToString().Substring(2, 2);
            return $"{anoInicio}-{anoFim}";
        }
    }
}
