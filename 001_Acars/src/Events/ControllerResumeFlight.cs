/*
 * Prism event type whose payload is a single Pirep object.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class ControllerResumeFlight : PubSubEvent<Pirep>
{
}
