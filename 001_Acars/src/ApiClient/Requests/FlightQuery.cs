/*
 * Search filters for the flights call; under opt-in serialization only the two airport codes are
 * written to JSON.
 */
using Newtonsoft.Json;

namespace Acars.ApiClient.Requests
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FlightQuery
    {
        [JsonProperty("dpt_airport")] public string DepartureIcao { get; set; }

        [JsonProperty("arr_airport")] public string ArrivalIcao { get; set; }

        public bool Clear;
        public bool GetBids;
    }
}
