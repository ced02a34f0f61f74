/*
 * Prism event type delivering a string payload to its subscribers.
 */
using Prism.Events;

namespace Acars.Events;

public class ErrorMessage : PubSubEvent<string>
{
}
