/*
 * Deserialization target for one profile: server URL and API key, update and scenery-check flags,
 * domain root and branding image paths. Each JsonPropertyName fixes the JSON key, so renaming a
 * property leaves the file format unchanged.
 */
using System.Text.Json.Serialization;

namespace Acars.Config.Profiles;

public class Profile
{
    [JsonPropertyName("Url")]
    public string Url { get; set; }

    [JsonPropertyName("ApiKey")]
    public string ApiKey { get; set; }

    [JsonPropertyName("UpdateCheckBeta")]
    public bool UpdateCheckBeta { get; set; }

    [JsonPropertyName("CheckSceneryUpdate")]
    public bool CheckSceneryUpdate { get; set; }

    [JsonPropertyName("DomainRoot")]
    public string DomainRoot { get; set; }

    [JsonPropertyName("LogoPath")]
    public string LogoPath { get; set; }

    [JsonPropertyName("SplashPath")]
    public string SplashPath { get; set; }
}
