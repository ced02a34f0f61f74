/*
 * Prism event type whose payload is a single User object.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class UpdateUser : PubSubEvent<User>
{
}
