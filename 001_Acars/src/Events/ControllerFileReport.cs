/*
 * Prism event type with a Pirep object as its payload.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class ControllerFileReport : PubSubEvent<Pirep>
{
}
