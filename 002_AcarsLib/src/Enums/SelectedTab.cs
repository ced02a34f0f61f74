using System.ComponentModel;

namespace AcarsLib.Enums
{
    /// <summary>
    /// The main window's tabs. Values equal the positions in the main window's menu (0 is the
    /// action button, 4 the separator); other names alias the tab they mean.
    /// </summary>
    public enum SelectedTab
    {
        [Description("Dashboard")] Dashboard = 1,

        [Description("Flight")] Acars = 2,

        [Description("Search")] Search = 3,
        FlightSearch = Search,
        BtnFlightSearch = Search,

        [Description("Briefing")] Briefing = 5,

        [Description("Live Flight")] LiveFlight = 6,
        BtnLiveFlight = LiveFlight,

        [Description("Summary")] Summary = 7,
        Details = Summary,
        PirepTab = Summary,

        [Description("Settings")] Settings = 8,
        NavSettings = Settings,
        BtnSettings = Settings,

        BtnBidDetails = 9
    }
}
