/*
 * JSON shape of the overtime details attached to a schedule event, serialized with
 * Newtonsoft.Json. Every property is written, including strings that are null.
 */
using Newtonsoft.Json;

namespace galnevex.Integrations.AGSE.Exportacao
{
    public class OvertimeRegimenType
    {
        [JsonProperty("approvalDate")]
        public string ApprovalDate { get; set; }
        [JsonProperty("approverId")]
        public long ApproverId { get; set; }
        [JsonProperty("approverName")]
        public string ApproverName { get; set; }
        [JsonProperty("initialSchedule")]
        public bool InitialSchedule { get; set; }
        [JsonProperty("overtimeFirstHour")]
        public bool OvertimeFirstHour { get; set; }
    }
}
