/*
 * Holds a pilot profile read from JSON, plus derived display values: the rank name, a flattened
 * aircraft list built from the rank's subfleets, and flight time as hours and minutes.
 */
using System.Linq;
using System.Text.Json.Serialization;
using AcarsLib.Models;

namespace Acars.Models;

public class User : Model
{
    [JsonPropertyName("id")] public int RemoteId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("ident")] public string Ident { get; set; }
    [JsonPropertyName("avatar")] public string Avatar { get; set; }
    [JsonPropertyName("curr_airport")] public string CurrentIcao { get; set; }
    [JsonPropertyName("flights")] public int Flights { get; set; }
    [JsonPropertyName("flight_time")] public int FlightTime { get; set; }
    [JsonPropertyName("timezone")] public string Timezone { get; set; }
    [JsonPropertyName("airline")] public Airline Airline { get; set; }
    [JsonPropertyName("rank")] public Rank Rank { get; set; }

    [LiteDB.BsonIgnore]
    public string RankName => Rank is not null ? Rank.Name : "";

    public AircraftCollection Aircraft
    {
        get
        {
            // With no rank or no subfleet list, an empty collection is returned instead of null.
            if (Rank?.Subfleets is null)
            {
                return new AircraftCollection();
            }

            var aircraft = new AircraftCollection();
            // Subfleets are sorted by name and each one's aircraft by registration, so the result
            // is grouped by subfleet; each aircraft also gets its subfleet and fares set.
            var subfleets = Rank.Subfleets.OrderBy(s => s.Name);
            foreach (var subfleet in subfleets)
            {
                var subfleetAircraft = subfleet.Aircraft.OrderBy(a => a.Registration);
                foreach (var subfleetAircraftItem in subfleetAircraft)
                {
                    subfleetAircraftItem.SetSubfleet(subfleet);
                    subfleetAircraftItem.Fares = subfleet.Fares;
                    aircraft.Add(subfleetAircraftItem);
                }
            }

            return aircraft;
        }
    }

    [LiteDB.BsonIgnore]
    [JsonIgnore]
    public string FlightTimeFormatted
    {
        get
        {
            // FlightTime is treated as minutes, so 135 gives "2h 15m" through integer division and
            // remainder.
            var hours = FlightTime / 60;
            var minutes = FlightTime % 60;
            return $@"{hours}h {minutes}m";
        }
    }
}
