/*
 * Prism event type carrying a News object to its subscribers.
 */
using Acars.Models;
using Prism.Events;

namespace Acars.Events;

public class UpdateNews : PubSubEvent<News>
{
}
