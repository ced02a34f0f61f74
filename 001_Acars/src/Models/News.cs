/*
 * A news item from the server's JSON, holding its subject and body.
 */
using System.Text.Json.Serialization;

namespace Acars.Models;

public class News
{
    [JsonPropertyName("subject")] public string Subject { get; set; }
    [JsonPropertyName("body")] public string Body { get; set; }
}
