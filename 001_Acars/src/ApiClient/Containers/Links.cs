using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Acars.ApiClient.Containers
{
    /// <summary>
    /// Pagination links from the envelope. GetAllPages keeps fetching until Next is null.
    /// </summary>
    public class Links
    {
        [JsonProperty("first")]
        public string First { get; set; }
        [JsonProperty("last")]
        public string Last { get; set; }
        [JsonProperty("prev")]
        public string Prev { get; set; }
        /// <summary>
        /// The key is matched as "Next" with a capital N.
        /// </summary>
        [JsonProperty("Next")]
        public string Next { get; set; }
    }
}
