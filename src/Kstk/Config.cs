/*
 * Process-wide static settings: a CSV header flag and a DataTable transformer.
 */
using System;

namespace galnevex.Integrations.Kstk
{
    public class Config
    {
        public static bool AddHeadersToCSV { get; set; }
        public static Func<System.Data.DataTable, string, System.Data.DataTable> DataTransformer { get; set; }
    }
}
