/*
 * Picks a FlightPlanType from a file extension, with or without its leading dot, after
 * lower-casing it, so ".PLN" and "pln" both give Prepar3d. Any other extension, including an empty
 * one, throws ArgumentException.
 */
using System;

namespace AcarsLib.Enums.Helpers
{
    public static class FlightPlanTypeMapper
    {
        public static FlightPlanType GetFlightPlanType(string extension)
        {
            FlightPlanType type;

            // ToLower uses the current culture. A null extension throws NullReferenceException
            // here.
            switch (extension.ToLower())
            {
                case ".xml":
                    type = FlightPlanType.VmsAcars;
                    break;
                case "xml":
                    type = FlightPlanType.VmsAcars;
                    break;
                case ".pln":
                    type = FlightPlanType.Prepar3d;
                    break;
                case "pln":
                    type = FlightPlanType.Prepar3d;
                    break;
                case ".fms":
                    type = FlightPlanType.Xplane;
                    break;
                case "fms":
                    type = FlightPlanType.Xplane;
                    break;
                default:
                    throw new ArgumentException("Unknown flight plan type");
            }

            return type;
        }
    }
}
