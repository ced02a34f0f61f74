/*
 * Each group of aliases shares one value, so Enum.Parse of any listed spelling, such as "BEACON"
 * or "BeaconLight", gives the same feature.
 */
namespace AcarsLib.Enums
{
    /// <summary>
    /// Aircraft features read from the simulator; each light has several spellings across files.
    /// </summary>
    public enum AircraftFeature
    {
        /// <summary>
        /// The aliases take no values of their own, so the seven features are numbered 0 to 6 in
        /// order. ToString of an aliased value may give any of its names, so compare values, not
        /// strings.
        /// </summary>
        BeaconLights,
        Beacon = BeaconLights,
        BEACON = BeaconLights,
        BeaconLight = BeaconLights,

        LandingLights,
        Landing = LandingLights,
        LANDING = LandingLights,
        LandingLight = LandingLights,

        LogoLight,
        Logo = LogoLight,
        LOGO = LogoLight,

        NavigationLights,
        Nav = NavigationLights,
        NAV = NavigationLights,
        NavLight = NavigationLights,
        Navigation = NavigationLights,

        StrobeLights,
        Strobe = StrobeLights,
        STROBE = StrobeLights,
        StrobeLight = StrobeLights,

        TaxiLight,
        Taxi = TaxiLight,
        TAXI = TaxiLight,

        WingLights,
        Wing = WingLights,
        WING = WingLights,
        WingLight = WingLights
    }
}
