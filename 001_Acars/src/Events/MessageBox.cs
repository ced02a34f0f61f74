/*
 * Prism event type whose payload is a MessageBoxProperty object.
 */
using Prism.Events;

namespace Acars.Events;

public class MessageBox : PubSubEvent<MessageBoxProperty>
{
}
