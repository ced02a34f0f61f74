/*
 * Prism event type publishing a bool value to its subscribers.
 */
using Prism.Events;

namespace Acars.Events;

public class FieldEdited : PubSubEvent<bool>
{
}
