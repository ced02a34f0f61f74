/*
 * Describes one scoring rule read from JSON. The JSON id string maps to RemoteId, while the int Id
 * is skipped by JSON.
 */
using System.Text.Json.Serialization;
using AcarsLib.ApiClient.Converters;
using AcarsLib.Models;

namespace Acars.Models;

public class Rule : Model
{
    [JsonIgnore] public int Id { get; set; }

    [JsonPropertyName("id")] public string RemoteId { get; set; }


    [JsonPropertyName("has_parameter")] public bool HasParameter { get; set; }

    [JsonPropertyName("parameter")]
    [JsonConverter(typeof(NullToDefaultIntConverter))]
    public int Parameter { get; set; }

    [JsonPropertyName("points")]
    [JsonConverter(typeof(NullToDefaultIntConverter))]
    public int Points { get; set; }

    [JsonPropertyName("repeatable")] public bool Repeatable { get; set; }

    [JsonPropertyName("cooldown")]
    [JsonConverter(typeof(NullToDefaultIntConverter))]
    public int Cooldown { get; set; }

    /// <summary>
    /// The 5 remains only when the JSON omits delay, because its setter then never runs.
    /// </summary>
    [JsonPropertyName("delay")]
    [JsonConverter(typeof(NullToDefaultIntConverter))]
    public int DelayTime { get; set; } = 5;
}
