/*
 * JSON shape of one timetable event, serialized with Newtonsoft.Json under the camel-case names
 * given in the attributes. Times and dates are plain strings, so their format is set wherever the
 * object is filled.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace galnevex.Integrations.AGSE.Exportacao
{
    public class ScheduleEvent
    {
        [JsonProperty("eventType")]
        public string EventType { get; set; }
        [JsonProperty("eventRegimen")]
        public string EventRegimen { get; set; }
        /// <summary>
        /// Omitted from the JSON when null, as are location and subjectId; the other properties are
        /// written even when null.
        /// </summary>
        [JsonProperty("overtimeRegimenType", NullValueHandling = NullValueHandling.Ignore)]
        public OvertimeRegimenType OvertimeRegimenType { get; set; }
        [JsonProperty("startTime")]
        public string StartTime { get; set; }
        [JsonProperty("endTime")]
        public string EndTime { get; set; }
        [JsonProperty("startDate")]
        public string StartDate { get; set; }
        [JsonProperty("endDate")]
        public string EndDate { get; set; }
        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }
        [JsonProperty("classId")]
        public List<string> ClassId { get; set; }
        [JsonProperty("subjectId", NullValueHandling = NullValueHandling.Ignore)]
        public string SubjectId { get; set; }
    }
}
