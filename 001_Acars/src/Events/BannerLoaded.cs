using Prism.Events;

namespace Acars.Events;

/// <summary>
///     This is mostly to control the scene banner text
/// </summary>
public class BannerLoaded : PubSubEvent<bool>
{
}
