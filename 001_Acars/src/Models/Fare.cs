using System.Text.Json.Serialization;
using AcarsLib.Enums;
using AcarsLib.Models;

namespace Acars.Models;

/// <summary>
/// A fare of a subfleet; Value is what the pilot entered, null until then.
/// </summary>
public class Fare : Model
{
    [JsonPropertyName("id")] public int RemoteId { get; set; }
    [JsonPropertyName("code")] public string Code { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("type")] public FareType Type { get; set; }
    [JsonPropertyName("capacity")] public int Capacity { get; set; }
    [JsonPropertyName("count")] public int Count { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; }
    [JsonIgnore] public string Value { get; set; }
}
