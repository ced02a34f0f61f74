/*
 * Prism event type whose payload is a single PirepState value.
 */
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Events;

public class StateChanged : PubSubEvent<PirepState>
{
}
