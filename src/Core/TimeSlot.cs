/*
 * Parses the start and end clock strings and tests the current local time of day against them.
 * Slots that wrap past midnight are supported.
 */
using System;
using Newtonsoft.Json;

namespace Prirenix.Core
{
  public class TimeSlot
  {
    [JsonProperty("start_time")]
    public string Start { get; set; }

    [JsonProperty("end_time")]
    public string End { get; set; }

    public string Range
    {
      get
      {
        return String.Format("{0} - {1}", Start, End);
      }
    }

    public bool IsWithinTimeSlot()
    {
      var time = DateTime.Now.TimeOfDay;
      var start = TimeSpan.Parse(Start);
      var end = TimeSpan.Parse(End);

      // When start is not before end, the slot wraps. For example, 22:00-02:00 matches 23:00 and
      // 01:00 but not 12:00. Equal bounds match any time except exactly that instant.
      if (start < end) {
        return start <= time && time <= end;
      } else if (time > start) {
        return true;
      } else if (time < end) {
        return true;
      } else {
        return false;
      }
    }
  }
}
