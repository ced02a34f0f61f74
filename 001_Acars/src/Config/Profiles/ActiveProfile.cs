/*
 * Deserialization target for a JSON object whose "Active" key names the active profile.
 */
using System.Text.Json.Serialization;

namespace Acars.Config.Profiles;

public class ActiveProfile
{
    [JsonPropertyName("Active")]
    public string Active { get; set; }
}
