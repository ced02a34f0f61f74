/*
 * Prism event type whose subscribers receive an AcarsDataRequest payload when published.
 */
using Acars.SimClient;
using Prism.Events;

namespace Acars.Events;

public class AcarsDataUpdate : PubSubEvent<AcarsDataRequest>
{
}
