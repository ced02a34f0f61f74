/*
 * Maps each PirepState to a short status code for reports.
 */
namespace AcarsLib.Enums.Extensions
{
    public static class AdrepTextExtension
    {
        public static string ADREPText(this PirepState me)
        {
            // TaxiOut and TaxiIn both give "TXI", so a code cannot be mapped back to a single
            // state. The aliases FinalApproach and Ended share values with Final and Arrived and
            // give "FIN" and "ONB". Paused, Resuming, AwaitingResume and any undefined number fall
            // through to "INI".
            switch (me)
            {
                case PirepState.Initialized:
                    return "INI";
                case PirepState.Boarding:
                    return "BST";
                case PirepState.Pushback:
                    return "PBT";
                case PirepState.TaxiOut:
                    return "TXI";
                case PirepState.Takeoff:
                    return "TOF";
                case PirepState.Enroute:
                    return "ENR";
                case PirepState.Approach:
                    return "APR";
                case PirepState.Final:
                    return "FIN";
                case PirepState.Landed:
                    return "LAN";
                case PirepState.TaxiIn:
                    return "TXI";
                case PirepState.Arrived:
                    return "ONB";
                case PirepState.NotRunning:
                    return "NR";
                case PirepState.Cancelled:
                    return "CNL";
                case PirepState.Filed:
                    return "FIL";
                default:
                    return "INI";
            }
        }
    }
}
