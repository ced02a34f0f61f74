/*
 * Prism event type delivering a DataInterval value to its subscribers.
 */
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Events;

public class ControllerChangeDataRate : PubSubEvent<DataInterval>
{
}
