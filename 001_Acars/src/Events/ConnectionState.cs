/*
 * Prism event type carrying a ConnectedState value to its subscribers.
 */
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Events;

public class ConnectionState : PubSubEvent<ConnectedState>
{
}
