/*
 * Prism event type whose payload is a whole Pirep object.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class SummaryWindowText : PubSubEvent<Pirep>
{
}
