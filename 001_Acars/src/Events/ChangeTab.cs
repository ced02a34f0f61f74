/*
 * Prism event type whose payload is a SelectedTab value.
 */
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Events;

public class ChangeTab : PubSubEvent<SelectedTab>
{
}
