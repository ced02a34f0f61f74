using System.Text.Json.Serialization;

namespace Acars.Models;

/// <summary>
/// A custom PIREP field from the airline's config; Exported is set once the server has it.
/// </summary>
public class PirepField
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("value")] public string Value { get; set; }
    [JsonPropertyName("required")] public bool Required { get; set; }
    [JsonIgnore] public bool Exported { get; set; }
    [JsonIgnore] public bool FromFlight { get; set; }
}
