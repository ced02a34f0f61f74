/*
 * Prism event type delivering a Pirep object to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class SetLogs : PubSubEvent<Pirep>
{
}
