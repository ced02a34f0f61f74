/*
 * Prism event type delivering a Triggers value to its subscribers.
 */
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Events;

public class StateMachineFire : PubSubEvent<Triggers>
{
}
