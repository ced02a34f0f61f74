/*
 * Prism event type publishing a Pirep object to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class ControllerFlightComplete : PubSubEvent<Pirep>
{
}
