/*
 * A page of scans returned by the server, and the reply to pushing scans.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Prirenix.Core
{
    public class ScanResponse
    {
        public int Limit { get; set; }

        [JsonProperty("items")]
        public List<Scan> Scans { get; set; }

        /// <summary>
        /// A full page is taken to mean more may follow. For example, with Limit 200, a page of 200
        /// items asks for another page, while 150 items ends paging.
        /// </summary>
        [JsonIgnore]
        public bool HasMoreItems { get { return (Scans.Count == Limit); } }
    }

    public class PushResponse
    {
        public int Merged { get; set; }
    }
}
