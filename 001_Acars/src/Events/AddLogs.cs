/*
 * Prism pub/sub event that carries a LogItem to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events
{
    public class AddLogs : PubSubEvent<LogItem>
    {
    }
}
