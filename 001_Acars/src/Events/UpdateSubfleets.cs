/*
 * Prism event type delivering a SubfleetCollection to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class UpdateSubfleets : PubSubEvent<SubfleetCollection>
{
}
