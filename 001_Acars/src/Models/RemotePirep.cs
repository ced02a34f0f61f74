/*
 * Maps a pirep read from remote JSON. Route, distance, aircraft, airline, position, state and user
 * come in as nested values.
 */
using System.Text.Json.Serialization;
using AcarsLib.Enums;

namespace Acars.Models;

public class RemotePirep
{
    [JsonPropertyName("id")] public string Id { get; set; }

    /// <summary>
    /// Read-only alias of Id, left out of JSON so the id is written only once.
    /// </summary>
    [JsonIgnore] public string RemoteId => Id;

    [JsonPropertyName("flight_number")] public string FlightNumber { get; set; }

    [JsonPropertyName("dpt_airport_id")] public string DepartureIcao { get; set; }

    [JsonPropertyName("arr_airport_id")] public string ArrivalIcao { get; set; }
    [JsonPropertyName("distance")] public Distance Distance { get; set; }

    [JsonPropertyName("aircraft")] public Aircraft Aircraft { get; set; }

    [JsonPropertyName("airline")] public Airline Airline { get; set; }
    [JsonPropertyName("position")] public RemoteAcars Position { get; set; }

    [JsonPropertyName("state")] public PirepStatus PirepStatus { get; set; }

    [JsonPropertyName("user")] public User User { get; set; }
}
