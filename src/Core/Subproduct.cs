/*
 * A subproduct as it appears in an event's JSON, holding only its UID and title.
 */
using Newtonsoft.Json;

namespace Prirenix.Core
{
    public class Subproduct
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
    }
}
