/*
 * Maps each DataInterval to a fixed number, from Extreme (75, the smallest) to Reduced (1500, the
 * largest).
 */
using AcarsLib.Enums;

namespace Acars.Config
{
    public static class DataRates
    {
        public const int Extreme = 75;
        public const int Increased = 150;
        public const int Normal = 500;
        public const int Reduced = 1500;

        /// <summary>
        /// Any interval that is not listed falls back to Normal, which is 500.
        /// </summary>
        public static int GetDataRate(DataInterval interval) => interval switch
        {
            DataInterval.Reduced => Reduced,
            DataInterval.Increased => Increased,
            DataInterval.Extreme => Extreme,
            DataInterval.Normal => Normal,
            _ => Normal
        };
    }
}
