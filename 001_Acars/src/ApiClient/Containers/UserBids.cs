using Acars.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Acars.ApiClient.Containers
{
    /// <summary>
    /// Flights copies each bid's Flight in the order of Bids.
    /// </summary>
    public class UserBids : IClientUpdate
    {
        [JsonProperty("data")]
        public List<UserBid> Bids { get; set; }

        [JsonIgnore]
        public override List<Models.Acars> Acars { get; set; }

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
}
