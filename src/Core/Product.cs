using Newtonsoft.Json;

namespace Prirenix.Core
{
    /// <summary>
    /// A product of an event. Event is not part of the JSON; Configuration.GetProduct attaches it.
    /// </summary>
    public class Product
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("time_slot")]
        public TimeSlot TimeSlot { get; set; }

        [JsonIgnore]
        public Event Event { get; set; }
    }
}
