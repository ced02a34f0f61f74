using System.ComponentModel;

namespace AcarsLib.Enums
{
    /// <summary>
    /// The action button's states; the descriptions are the labels that
    /// PirepController.ActionButtonEventHandler dispatches on.
    /// </summary>
    public enum ActionButton
    {
        [Description("Start Flight")] StartFlight,

        [Description("End Flight")] EndFlight,
        End = EndFlight,

        [Description("File Flight")] FileFlight,

        [Description("Cancel Flight")] CancelFlight,

        [Description("Pause")] Pause,

        [Description("Resume")] Resume
    }
}
