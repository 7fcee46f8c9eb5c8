/*
 * Shapes the decrypted reply from the card-creation endpoint: a report list with severity
 * settings, plus the ResponseData entries the client matches against the records it sent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace galnevex.Integrations.MyBrivoza
{
    public class ReportSettings
    {
        public bool ShowReport { get; set; }
        public int ShowReportIfHigherSeverity { get; set; }
        public int ShowItemsHigherSeverity { get; set; }
        public List<object> EmitKeysOnCloseReport { get; set; }
    }

    public class ResponseData
    {
        public string CustomerID { get; set; }
        /// <summary>
        /// The key the client uses to match each reply to a sent record's NIF; when several entries
        /// share a value, only the first is used.
        /// </summary>
        public string FiscalNumber { get; set; }
        /// <summary>
        /// Searched in lowercase for fixed phrases to decide whether the request counts as
        /// successful or refused.
        /// </summary>
        public string Message { get; set; }
        public int? RequestID { get; set; }
        public int? RequestTypeID { get; set; }
        public string RequestType { get; set; }
    }

    public class ItemSettings
    {
        public bool ShowItem { get; set; }
        public List<object> EmitKeysOnItemShow { get; set; }
    }

    public class ReportList
    {
        public string AdditionalDescription { get; set; }
        public int Type { get; set; }
        public object Code { get; set; }
        public string Description { get; set; }
        public int Severity { get; set; }
        public ItemSettings ItemSettings { get; set; }
    }

    public class MyBrivozaApiAlunoResponse
    {
        public List<ReportList> ReportList { get; set; }
        public ReportSettings ReportSettings { get; set; }
        public List<ResponseData> ResponseData { get; set; }
    }
}
