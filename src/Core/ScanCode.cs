/*
 * Request and response shapes for scanning a single code on the server. ScanCode is serialized as
 * the POST body and names the scan UID, the code, the entrance, the session and whether time slots
 * are ignored. ScanCodeResponse receives the resulting scan and its ticket.
 */
using Newtonsoft.Json;
using SQLite;

namespace Prirenix.Core
{
    public class ScanCode
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [MaxLength(32), JsonProperty("uid")]
        public string Uid { get; set; }

        [MaxLength(32), JsonProperty("entrance_uid")]
        public string EntranceUid { get; set; }

        [MaxLength(32), JsonProperty("session_uid")]
        public string SessionUid { get; set; }

        [JsonProperty("ignore_time_slot")]
        public bool IgnoreTimeSlots { get; set; }
    }

    public class ScanCodeResponse
    {
        [JsonProperty("scan")]
        public Scan Scan { get; set; }
        [JsonProperty("ticket")]
        public Ticket Ticket { get; set; }
    }
}
