/*
 * Base for post bodies; SendAcarsData reads and flags items through this Acars list.
 */
using Acars.Models;
using System.Collections.Generic;

namespace Acars.ApiClient.Containers
{
    public abstract class IClientUpdate
    {
        public abstract List<Acars.Models.Acars> Acars { get; set; }
    }
}
