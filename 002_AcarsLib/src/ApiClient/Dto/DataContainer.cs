using System.Text.Json.Serialization;

namespace AcarsLib.ApiClient.Dto
{
    /// <summary>
    /// Standard API envelope. The payload is in "data", pagination links are in "links" and the
    /// page numbers in "meta".
    /// </summary>
    public class DataContainer<T>
    {
        [JsonPropertyName("data")] public T Data { get; set; }

        [JsonPropertyName("links")] public Links Links { get; set; }

        [JsonPropertyName("meta")] public MetaDto MetaDto { get; set; }

        /// <summary>
        /// The next page's URL as the server gave it; null on the last page.
        /// </summary>
        [JsonIgnore] public string NextPage => Links?.Next;
    }
}
