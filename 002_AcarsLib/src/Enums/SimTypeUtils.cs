/*
 * Provides lookups keyed by simulator type: the settings key under which each simulator's scenery
 * checksum is stored, and whether a simulator belongs to the FSX family.
 */
using System;

namespace AcarsLib.Enums
{
    public static class SimTypeUtils
    {
        /// <summary>
        /// Each listed SimType has its own key. A value outside the switch, such as a number cast
        /// to SimType, throws ArgumentOutOfRangeException carrying that value.
        /// </summary>
        public static string GetSceneryChecksumKey(SimType type)
        {
            string key;
            switch (type)
            {
                case SimType.FlightSimulator:
                    key = "MsFsSceneryChecksum";
                    break;
                case SimType.Prepar3D:
                    key = "P3dSceneryChecksum";
                    break;
                case SimType.Xplane:
                    key = "XpSceneryChecksum";
                    break;
                case SimType.Fsx:
                    key = "FSXSceneryChecksum";
                    break;
                case SimType.Fs9:
                    key = "FS9SceneryChecksum";
                    break;
                case SimType.None:
                    key = "NoneChecksum";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }

            return key;
        }

        /// <summary>
        /// Only Prepar3D, Fsx and Fs9 return true. FlightSimulator, Xplane, None and any other
        /// value return false.
        /// </summary>
        public static bool IsFSXFamily(SimType type)
        {
            switch (type)
            {
                case SimType.Prepar3D:
                case SimType.Fsx:
                case SimType.Fs9:
                    return true;
                default:
                    return false;
            }
        }
    }
}
