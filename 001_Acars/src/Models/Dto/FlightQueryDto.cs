/*
 * Carries the flight search filters, of which only the departure and arrival airports are
 * serialized.
 */
using System.Text.Json.Serialization;
using AcarsLib.Enums;

namespace Acars.Models.Dto;

public record FlightQueryDto {
    /// <summary>
    /// Page, Clear and GetBids are kept out of the JSON. Page starts at 1.
    /// </summary>
    [JsonIgnore] public int Page = 1;
    [JsonIgnore] public bool Clear = default!;
    [JsonIgnore] public bool GetBids = default!;

    [JsonPropertyName("dpt_airport")]
    public string DepartureIcao { get; set; } = default!;

    [JsonPropertyName("arr_airport")]
    public string ArrivalIcao { get; set; } = default!;
}
