/*
 * Pagination links; Next holds the following page's URL, or null on the last.
 */
using System.Text.Json.Serialization;

namespace AcarsLib.ApiClient.Dto
{
    public class Links
    {
        [JsonPropertyName("next")]
        public string Next { get; set; }
    }
}
