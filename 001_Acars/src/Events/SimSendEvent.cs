/*
 * Prism event type delivering a SimEvent from Acars.SimClient to subscribers.
 */
using Acars.SimClient;
using Prism.Events;

namespace Acars.Events;

public class SimSendEvent : PubSubEvent<SimEvent>
{
}
