/*
 * Prism event type carrying a ConnectedState, the same payload as ConnectionState.
 */
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Events;

public class InternalClientStateChange : PubSubEvent<ConnectedState>
{
}
