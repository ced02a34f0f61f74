/*
 * A rank from the server's JSON, holding its name and its subfleets.
 */
using System.Text.Json.Serialization;

namespace Acars.Models;

public class Rank
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("subfleets")] public SubfleetCollection Subfleets { get; set; }
}
