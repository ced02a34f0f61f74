/*
 * Carries fare data under lowercase JSON names through System.Text.Json attributes, and builds one
 * from a Fare model.
 */
using System.Text.Json.Serialization;
using AcarsLib.Enums;

namespace Acars.Models.Dto;

public record FareDto {
    [JsonPropertyName("id")] public int Id { get; set; } = default!;
    [JsonPropertyName("code")] public string Code { get; set; } = default!;
    [JsonPropertyName("name")] public string Name { get; set; } = default!;
    [JsonPropertyName("type")] public FareType Type { get; set; } = default;
    [JsonPropertyName("capacity")] public int Capacity { get; set; } = default;
    [JsonPropertyName("count")] public int Count { get; set; } = default;
    [JsonPropertyName("notes")] public string Notes { get; set; } = default!;
    [JsonPropertyName("active")] public bool Active { get; set; } = default!;

    /// <summary>
    /// The JSON id comes from the fare's RemoteId rather than a local key, and Active is always set
    /// to true instead of being read from the fare.
    /// </summary>
    public static FareDto Create(Fare fare) => new() {
        Id = fare.RemoteId,
        Code = fare.Code,
        Name = fare.Name,
        Type = fare.Type,
        Capacity = fare.Capacity,
        Count = fare.Count,
        Notes = fare.Notes,
        Active = true
    };

}
