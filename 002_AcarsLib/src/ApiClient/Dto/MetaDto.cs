/*
 * Paging block of a list response. The two JsonIgnore flags come only from the page numbers: page
 * 2 of 3 has both a next and a previous page.
 */
using System.Text.Json.Serialization;

namespace AcarsLib.ApiClient.Dto
{
    /// <summary>
    /// Paging numbers from the envelope's "meta".
    /// </summary>
    public class MetaDto
    {
        [JsonPropertyName("current_page")] public int CurrentPage { get; set; }

        [JsonPropertyName("last_page")] public int LastPage { get; set; }

        [JsonPropertyName("total")] public int Total { get; set; }

        [JsonIgnore] public bool HasNextPage => CurrentPage < LastPage;

        [JsonIgnore] public bool HasPreviousPage => CurrentPage > 1;
    }
}
