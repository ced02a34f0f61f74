/*
 * Prism event type whose payload is a single bool value.
 */
using Prism.Events;

namespace Acars.Events;

public class EmitTimerTick : PubSubEvent<bool>
{
}
