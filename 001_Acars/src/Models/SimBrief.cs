/*
 * Maps a SimBrief entry from JSON: its id, url and aircraft id, plus the subfleet object nested in
 * the same payload.
 */
using System.Text.Json.Serialization;
using AcarsLib.Models;
using LiteDB;

namespace Acars.Models;

public class SimBrief
{
    [JsonPropertyName("id")] public string Id { get; set; }

    [JsonPropertyName("url")] public string Url { get; set; }

    [JsonPropertyName("aircraft_id")] public int AircraftId { get; set; }

    [JsonPropertyName("subfleet")] public Subfleet Subfleet { get; set; }
}
