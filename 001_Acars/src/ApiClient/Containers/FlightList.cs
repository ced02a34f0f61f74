/*
 * Holds a flight list read from "data"; its inherited Acars list is kept out of JSON.
 */
using Acars.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Acars.ApiClient.Containers
{
    public class FlightList : IClientUpdate
    {
        [JsonProperty("data")] public List<Flight> Flights { get; set; }

        [JsonIgnore] public override List<Acars.Models.Acars> Acars { get; set; }
    }
}
