/*
 * Converts a feature name given as text into an AircraftFeature, accepting the singular or plural
 * spelling of each light in any letter case.
 */
using System;

namespace AcarsLib.Enums
{
    public static class AircraftFeatureMapper
    {
        public static AircraftFeature GetAircraftFeatureEnum(string featureName)
        {
            // Upper-casing makes the match case-insensitive: "landingLight" and "LANDINGLIGHTS"
            // both give LandingLights. A null name throws before the switch. Any unlisted name,
            // including one with surrounding spaces, throws ArgumentException.
            switch (featureName.ToUpper())
            {
                case "BEACONLIGHT":
                case "BEACONLIGHTS":
                    return AircraftFeature.BeaconLights;
                case "LANDINGLIGHT":
                case "LANDINGLIGHTS":
                    return AircraftFeature.LandingLights;
                case "LOGOLIGHT":
                case "LOGOLIGHTS":
                    return AircraftFeature.LogoLight;
                case "NAVIGATIONLIGHT":
                case "NAVIGATIONLIGHTS":
                    return AircraftFeature.NavigationLights;
                case "STROBELIGHT":
                case "STROBELIGHTS":
                    return AircraftFeature.StrobeLights;
                case "TAXILIGHT":
                case "TAXILIGHTS":
                    return AircraftFeature.TaxiLight;
                case "WINGLIGHT":
                case "WINGLIGHTS":
                    return AircraftFeature.WingLights;
                default:
                    throw new ArgumentException("Unknown Feature");
            }
        }
    }
}
