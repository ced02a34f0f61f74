/*
 * Prism event type whose subscribers receive a string payload.
 */
using Prism.Events;

namespace Acars.Events;

public class BtnTriggerAction : PubSubEvent<string>
{
}
