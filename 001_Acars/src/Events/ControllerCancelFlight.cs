/*
 * Prism event type whose subscribers receive a Pirep object.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class ControllerCancelFlight : PubSubEvent<Pirep>
{
}
