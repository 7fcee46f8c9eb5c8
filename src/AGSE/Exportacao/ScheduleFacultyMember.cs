/*
 * JSON shape of one teacher assignment in a timetable, serialized with Newtonsoft.Json. Its dates
 * are carried as unformatted strings.
 */
using Newtonsoft.Json;

namespace galnevex.Integrations.AGSE.Exportacao
{
    public class ScheduleFacultyMember
    {
        [JsonProperty("facultyMemberId")]
        public long FacultyMemberId { get; set; }
        [JsonProperty("facultyMemberName")]
        public string FacultyMemberName { get; set; }
        [JsonProperty("assignmentDate")]
        public string AssignmentDate { get; set; }
        [JsonProperty("startDate")]
        public string StartDate { get; set; }
        [JsonProperty("endDate")]
        public string EndDate { get; set; }
        [JsonProperty("teaching")]
        public bool Teaching { get; set; }
        [JsonProperty("facultyMemberType")]
        public string FacultyMemberType { get; set; }
        /// <summary>
        /// Left out of the JSON when null. It is string-typed like the codes in
        /// ReplacementReasonEnum, such as "12".
        /// </summary>
        [JsonProperty("replacementReasonId", NullValueHandling = NullValueHandling.Ignore)]
        public string ReplacementReasonId { get; set; }
    }
}
