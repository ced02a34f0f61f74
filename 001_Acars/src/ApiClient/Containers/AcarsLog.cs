/*
 * Wraps unexported ACARS log entries for posting; Newtonsoft writes the list under the "logs" key.
 */
using Acars.Models;
using Newtonsoft.Json;
using System.Collections.Generic;
using Acars.ApiClient.Containers;

namespace Acars.ApiClient.Containers
{
    public class AcarsLog : IClientUpdate
    {
        [JsonProperty("logs")] public override List<Acars.Models.Acars> Acars { get; set; }
    }
}
