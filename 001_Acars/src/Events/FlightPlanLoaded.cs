/*
 * Prism event type carrying a FlightPlan object to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class FlightPlanLoaded : PubSubEvent<FlightPlan>
{
}
