using Newtonsoft.Json;
using RestSharp.Deserializers;

namespace Acars.ApiClient.Containers
{
    /// <summary>
    /// Standard API envelope. The payload is in "data", and pagination links are in "links".
    /// </summary>
    public class DataContainer<T>
    {
        [JsonProperty("data")] public T Data { get; set; }

        [JsonProperty("links")] public Links Links { get; set; }
    }
}
