/*
 * Prism event type that hands a SimType value to subscribers.
 */
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Events;

public class BrowsePath : PubSubEvent<SimType>
{
}
