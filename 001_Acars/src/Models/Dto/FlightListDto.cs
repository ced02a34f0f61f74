/*
 * Reads a list of flights that arrives under the JSON "data" key.
 */
using System.Text.Json.Serialization;

namespace Acars.Models.Dto;

public class FlightListDto : AbstractAcarsUpdate {
    [JsonPropertyName("data")]
    public List<Flight> Flights { get; set; } = default!;
}
