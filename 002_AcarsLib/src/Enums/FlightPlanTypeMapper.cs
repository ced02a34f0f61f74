/*
 * Chooses the flight plan format from a file extension, with or without its leading dot and in any
 * letter case.
 */
using System;

namespace AcarsLib.Enums
{
    public static class FlightPlanTypeMapper
    {
        public static FlightPlanType GetFlightPlanType(string extension)
        {
            FlightPlanType fpType;
            // Worked cases: ".PLN" gives Prepar3d and "fms" gives Xplane. A full file name such as
            // "route.xml", or an empty string, throws ArgumentException; a null extension throws
            // before the switch.
            switch (extension.ToLower())
            {
                case ".xml":
                    fpType = FlightPlanType.VmsAcars;
                    break;
                case "xml":
                    fpType = FlightPlanType.VmsAcars;
                    break;
                case ".pln":
                    fpType = FlightPlanType.Prepar3d;
                    break;
                case "pln":
                    fpType = FlightPlanType.Prepar3d;
                    break;
                case ".fms":
                    fpType = FlightPlanType.Xplane;
                    break;
                case "fms":
                    fpType = FlightPlanType.Xplane;
                    break;
                default:
                    throw new ArgumentException("Unknown flight plan type");
            }

            return fpType;
        }
    }
}
