using System.Collections.Generic;
using Newtonsoft.Json;

namespace Prirenix.Core
{
    /// <summary>
    /// An event of the operation, with the products and subproducts its tickets are sold for.
    /// </summary>
    public class Event
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("products")]
        public List<Product> Products { get; set; }

        [JsonProperty("subproducts")]
        public List<Subproduct> Subproducts { get; set; }
    }
}
