/*
 * Turns a feature name into an AircraftFeature value by upper-casing it and matching it against a
 * fixed set of light names. Each light accepts both its singular and plural spelling. Names
 * outside that set raise an ArgumentException, so callers must pass a known light name or catch
 * the exception.
 */
using System;

namespace AcarsLib.Enums.Helpers
{
    public static class AircraftFeatureMapper
    {
        public static AircraftFeature GetAircraftFeatureEnum(string featureName)
        {
            AircraftFeature type;

            // ToUpper uses the current culture, so "beaconLights", "BeaconLights" and
            // "BEACONLIGHTS" all reach the same case. A null featureName throws
            // NullReferenceException here, before any matching.
            switch (featureName.ToUpper())
            {
                case "BEACONLIGHT":
                    type =  AircraftFeature.BeaconLights;
                    break;
                case "BEACONLIGHTS":
                    type =  AircraftFeature.BeaconLights;
                    break;
                case "LANDINGLIGHT":
                    type =  AircraftFeature.LandingLights;
                    break;
                case "LANDINGLIGHTS":
                    type = AircraftFeature.LandingLights;
                    break;
                case "LOGOLIGHT":
                    type = AircraftFeature.LogoLight;
                    break;
                case "LOGOLIGHTS":
                    type = AircraftFeature.LogoLight;
                    break;
                case "NAVIGATIONLIGHT":
                    type = AircraftFeature.NavigationLights;
                    break;
                case "NAVIGATIONLIGHTS":
                    type = AircraftFeature.NavigationLights;
                    break;
                case "STROBELIGHT":
                    type = AircraftFeature.StrobeLights;
                    break;
                case "STROBELIGHTS":
                    type = AircraftFeature.StrobeLights;
                    break;
                case "TAXILIGHT":
                    type = AircraftFeature.TaxiLight;
                    break;
                case "TAXILIGHTS":
                    type = AircraftFeature.TaxiLight;
                    break;
                case "WINGLIGHT":
                    type = AircraftFeature.WingLights;
                    break;
                case "WINGLIGHTS":
                    type = AircraftFeature.WingLights;
                    break;
                default:
                    // Every unmatched name ends here, including an empty string. The message does
                    // not say which name failed.
                    throw new ArgumentException("Unknown Feature");
            }

            return type;
        }
    }
}
