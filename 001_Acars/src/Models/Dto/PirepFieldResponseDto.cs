using System.Text.Json.Serialization;

namespace Acars.Models.Dto;

/// <summary>
/// The server's reply to stored custom fields: the PIREP's fields it now holds.
/// </summary>
public record PirepFieldResponseDto
{
    [JsonPropertyName("data")] public Dictionary<string, string> Fields { get; set; }
}
