/*
 * Prism event type delivering a UserTheme value to its subscribers.
 */
using Acars.Views.Components;
using Prism.Events;

namespace Acars.Events;

public class ChangeApplicationTheme : PubSubEvent<UserTheme>
{
}
