/*
 * Wraps ACARS position entries for posting, written under the "positions" key.
 */
using Acars.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Acars.ApiClient.Containers
{
    public class AcarsPositions : IClientUpdate
    {
        [JsonProperty("positions")] public override List<Acars.Models.Acars> Acars { get; set; }
    }
}
