/*
 * JSON model of a report request with a type, a date and an optional end date that is null when
 * omitted.
 */
using System;
using Newtonsoft.Json;

namespace SyraRex
{
    public class ReportInfo
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("endDate")]
        public DateTime? EndDate { get; set; }
    }
}
