/*
 * Prism event type delivering a Flight object to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class LoadFlight : PubSubEvent<Flight>
{
}
