/*
 * Maps a subfleet from JSON. LiteDB stores its fares and aircraft as references into the fares and
 * aircraft collections rather than embedding them, so loads need an Include to fill them.
 */
using System.Text.Json.Serialization;
using AcarsLib.Models;
using LiteDB;

namespace Acars.Models;

public class Subfleet : Model
{
    [JsonPropertyName("id")] public int RemoteId { get; set; }
    [JsonPropertyName("airline_id")] public int AirlineId { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }

    [JsonPropertyName("fares")]
    [BsonRef("fares")]
    public FareCollection Fares { get; set; }

    [JsonPropertyName("aircraft")]
    [BsonRef("aircraft")]
    public AircraftCollection Aircraft { get; set; }
}
