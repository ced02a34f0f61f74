/*
 * Wraps the flight a user has bid on, read from the flight JSON key.
 */
using System.Text.Json.Serialization;

namespace Acars.Models;

public class UserBid
{
    [JsonPropertyName("flight")] public Flight Flight { get; set; }
}
