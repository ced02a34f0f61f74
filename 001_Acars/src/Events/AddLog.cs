/*
 * Prism event type publishing a LogItem payload to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class AddLog : PubSubEvent<LogItem>
{
}
