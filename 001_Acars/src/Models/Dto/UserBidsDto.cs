using System.Text.Json.Serialization;

namespace Acars.Models.Dto;

/// <summary>
/// The pilot's bids; Flights copies each bid's Flight in the order of Bids.
/// </summary>
public class UserBidsDto : AbstractAcarsUpdate
{
    [JsonPropertyName("data")]
    public List<UserBid> Bids { get; set; }

    public List<Flight> Flights
    {
        // Builds a new list on every read, so changes to the result do not reach Bids. Throws
        // if Bids is null.
        get
        {
            List<Flight> flights = new List<Flight>();
            foreach (UserBid bid in Bids)
            {
                flights.Add(bid.Flight);
            }
            return flights;
        }
    }
}
