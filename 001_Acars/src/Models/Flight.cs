/*
 * Holds a scheduled flight deserialised from the server's JSON, with each property bound to its
 * snake_case key; Aircraft is not serialised and is worked out again on every read.
 */
using System.Text.Json.Serialization;

namespace Acars.Models;

/// <summary>
/// A scheduled flight from the server; its aircraft are those of its subfleets.
/// </summary>
public class Flight
{
    /// <summary>
    /// The remote id is a string here, while the Aircraft and Airline ids are ints.
    /// </summary>
    [JsonPropertyName("id")] public string RemoteId { get; set; }
    [JsonPropertyName("ident")] public string Ident { get; set; }
    [JsonPropertyName("airline")] public Airline Airline { get; set; }
    [JsonPropertyName("flight_number")] public int FlightNumber { get; set; }
    [JsonPropertyName("route_code")] public string RouteCode { get; set; }
    [JsonPropertyName("route_leg")] public string RouteLeg { get; set; }
    [JsonPropertyName("dpt_airport_id")] public string DepartureICAO { get; set; }
    [JsonPropertyName("arr_airport_id")] public string ArrivalICAO { get; set; }
    [JsonPropertyName("alt_airport_id")] public string AltICAO { get; set; }
    [JsonPropertyName("level")] public int Level { get; set; }
    [JsonPropertyName("flight_type")] public string FlightType { get; set; } = "";
    [JsonPropertyName("route")] public string Route { get; set; }
    [JsonPropertyName("load_factor")] public double LoadFactor { get; set; }
    [JsonPropertyName("load_factor_variance")] public double LoadFactorVariance { get; set; }
    [JsonPropertyName("simbrief")] public SimBrief SimBrief { get; set; }
    [JsonPropertyName("subfleets")] public List<Subfleet> Subfleets { get; set; }
    [JsonPropertyName("fields")] public Dictionary<string, string> Fields { get; set; }

    /// <summary>
    /// The subfleets' aircraft, each linked to its subfleet and given its fares; null without
    /// subfleets.
    /// </summary>
    [JsonIgnore]
    public AircraftCollection Aircraft
    {
        get
        {
            // Without subfleets from the server the flight has no aircraft list at all, not an
            // empty one.
            if (Subfleets == null)
            {
                return null;
            }

            // A new SubfleetCollection is filled on each read so that its Aircraft property can
            // gather the aircraft; Subfleets itself is left unchanged.
            var subfleets = new SubfleetCollection();
            subfleets.AddRange(Subfleets);
            return subfleets.Aircraft;
        }
    }
}
