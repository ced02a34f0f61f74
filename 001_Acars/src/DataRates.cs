/*
 * Maps a data interval setting to a number, where higher intervals give smaller values: Extreme
 * 75, Increased 150, Normal 500 and Reduced 1500. Any unlisted enum value falls back to Normal.
 */
using AcarsLib.Enums;

namespace Acars
{
    public static class DataRates
    {
        public const int Extreme = 75;
        public const int Increased = 150;
        public const int Normal = 500;
        public const int Reduced = 1500;

        public static int GetDataRate(DataInterval interval)
        {
            return interval switch
            {
                DataInterval.Reduced => Reduced,
                DataInterval.Increased => Increased,
                DataInterval.Extreme => Extreme,
                DataInterval.Normal => Normal,
                _ => Normal
            };
        }
    }
}
