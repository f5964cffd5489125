/*
 * JSON-mapped membership record carrying a uid and a display name.
 */
using Newtonsoft.Json;

namespace Prirenix.Core
{
  public class Membership
  {
    [JsonProperty("uid")]
    public string Uid { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }
  }
}
