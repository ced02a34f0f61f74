/*
 * Prism event type delivering an AirlineCollection to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class UpdateAirlines : PubSubEvent<AirlineCollection>
{
}
