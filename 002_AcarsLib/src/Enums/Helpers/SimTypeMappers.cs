/*
 * Converts between SimType values and the strings used for them. It gives a per-simulator key for
 * scenery checksums, a test for the simulators grouped with Prepar3D, and a parse from a
 * description string back to a SimType. The parse checks three fixed aliases first and then
 * compares against each enum member's Description. It returns SimType.None instead of throwing
 * when nothing matches.
 */
using System;
using AcarsLib.Enums.Extensions;

namespace AcarsLib.Enums.Helpers
{
    public static class SimTypeMappers
    {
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
                    // Reached only for a SimType value outside the named cases, such as an integer
                    // cast to the enum.
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
            
            return key;
        }

        public static bool IsP3dFamily(this SimType type)
        {
            // Prepar3D, Fsx and Fs9 count as one family. Every other value returns false,
            // including Xplane, FlightSimulator and None.
            return type switch
            {
                SimType.Prepar3D => true,
                SimType.Fsx => true,
                SimType.Fs9 => true,
                _ => false
            };
        }

        /// <summary>
        /// Convert a sim type description to a SimType
        /// </summary>
        /// <param name="description"></param>
        /// <returns></returns>
        public static SimType DescriptionToSimType(string description)
        {
            // Lower-casing with the invariant culture makes every comparison below
            // case-insensitive; for example "XPlane" matches the xplane alias.
            var descLower = description.ToLowerInvariant();
            
            // Prepar3d shares mostly the same values as FS values
            if (descLower == "fsuipc")
            {
                return SimType.Prepar3D;
            }
            
            if (descLower == "xplane")
            {
                return SimType.Xplane;
            }

            if (descLower == "msfs")
            {
                return SimType.FlightSimulator;
            }

            var validSimTypes = (SimType[])Enum.GetValues(typeof(SimType));

            foreach (var simType in validSimTypes)
            {
                if (simType.Description().ToLowerInvariant() == descLower)
                {
                    return simType;
                }
            }

            // Unknown
            return SimType.None;
        }
    }
}
