/*
 * Prism event type carrying an AcarsDataRequest, separate from AcarsDataUpdate.
 */
using Acars.SimClient;
using Prism.Events;

namespace Acars.Events;

public class AcarsUpdateMap : PubSubEvent<AcarsDataRequest>
{
}
