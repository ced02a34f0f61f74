/*
 * Prism event type carrying a ProgressProperty object to its subscribers.
 */
using Prism.Events;

namespace Acars.Events;

public class ProgressShow : PubSubEvent<ProgressProperty>
{
}
