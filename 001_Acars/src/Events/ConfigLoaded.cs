/*
 * Prism event type publishing a RemoteConfig object to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class ConfigLoaded : PubSubEvent<RemoteConfig>
{
}
