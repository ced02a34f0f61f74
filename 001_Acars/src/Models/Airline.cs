/*
 * An airline from the server's JSON, holding its remote id and name.
 */
using System.Text.Json.Serialization;
using AcarsLib.Models;

namespace Acars.Models;

public class Airline : Model
{
    [JsonPropertyName("id")] public int RemoteId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
}
