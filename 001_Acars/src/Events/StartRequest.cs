/*
 * Prism event type carrying an AcarsStartRequest object to its subscribers.
 */
using Acars.SimClient;
using Prism.Events;

namespace Acars.Events;

public class StartRequest : PubSubEvent<AcarsStartRequest>
{
}
