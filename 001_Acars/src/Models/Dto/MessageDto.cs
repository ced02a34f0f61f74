/*
 * Holds a message text and a count read from the "message" and "count" keys.
 */
using System.Text.Json.Serialization;

namespace Acars.Models.Dto; 

public record MessageDto {
    [JsonPropertyName("message")]
    public string Message { get; set; } = default!;
    [JsonPropertyName("count")]
    public int Count { get; set; } = default!;
}
