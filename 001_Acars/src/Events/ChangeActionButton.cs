/*
 * Prism event type delivering an ActionButton value to its subscribers.
 */
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Events;

public class ChangeActionButton : PubSubEvent<ActionButton>
{
}
