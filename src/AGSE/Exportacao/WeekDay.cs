/*
 * JSON shape that groups the schedule events of one weekday under its dayId string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace galnevex.Integrations.AGSE.Exportacao
{
    public class WeekDay
    {
        [JsonProperty("dayId")]
        public string DayId { get; set; }
        [JsonProperty("events")]
        public List<ScheduleEvent> Events { get; set; }
    }
}
