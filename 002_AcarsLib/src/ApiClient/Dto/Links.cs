using System.Text.Json.Serialization;

namespace AcarsLib.ApiClient.Dto
{
    /// <summary>
    /// Pagination links from the envelope. GetAllPages keeps fetching until Next is null.
    /// </summary>
    public class Links
    {
        [JsonPropertyName("first")]
        public string First { get; set; }
        [JsonPropertyName("last")]
        public string Last { get; set; }
        [JsonPropertyName("prev")]
        public string Prev { get; set; }
        [JsonPropertyName("next")]
        public string Next { get; set; }
    }
}
