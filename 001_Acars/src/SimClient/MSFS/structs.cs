/*
 * Shared identifiers and binary layouts for SimConnect data exchange: DEFINITION and REQUEST
 * values tag which data definition and request a message belongs to, EVENT lists simulator events,
 * and the two structs receive startup and per-update flight data.
 */
using System.Runtime.InteropServices;

namespace Acars.SimClient.MSFS
{
    public enum DEFINITION
    {
        /// <summary>
        /// Zero is a placeholder, so a default or unset value matches no real definition.
        /// </summary>
        _ = 0,
        Startup = 1,
        FlightData = 2
    }

    public enum EVENT
    {
        _ = 0,

        /// <summary>
        /// The Description text equals the member name, so reading either yields the same string.
        /// </summary>
        [System.ComponentModel.Description("SimStart")]
        SimStart = 1,

        [System.ComponentModel.Description("SimStop")]
        SimStop = 2,

        [System.ComponentModel.Description("Pause")]
        Pause = 3,

        [System.ComponentModel.Description("Unpaused")]
        Unpaused = 4,

        [System.ComponentModel.Description("PositionChanged")]
        PositionChanged = 5
    }

    public enum REQUEST
    {
        _ = 0,
        Startup = 1,
        FlightDataStartup = 2,
        FlightDataCallback = 3
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]  // SimConnect Precision: The values are compacted into 1-byte blocks (simple doubles, ints or floats, so no issue here)
    public struct StartupRequestStruct
    {
        public uint Year;
        public uint DayOfYear;
        public uint Time;

        public double Latitude;
        public double Longitude;
        public double Altitude;

        public double Pitch;
        public double Bank;
        public double Heading;

        /// <summary>
        /// Under default marshaling each bool here takes four bytes, which counts toward the
        /// struct's size.
        /// </summary>
        public bool OnGround;
        public bool GearRetractable;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]  // SimConnect Precision: The values are compacted into 1-byte blocks (simple doubles, ints or floats, so no issue here)
    public struct DataRequestStruct
    {
        public uint Year;
        public uint DayOfYear;
        public uint Time;

        public double Latitude;
        public double Longitude;
        public double PlaneAltitude;

        public double GroundAltitude;

        public double Pitch;
        public double Bank;
        public double Heading;
        public double HeadingMagnetic;
        public double MagVar;

        public double GroundSpeed;
        public double IndicatedSpeed;
        public double VerticalSpeed;
        public double GForce;

        public bool UnlimitedFuel;
        public double FuelQuantity;

        public bool ParkingBrake;
        public uint FlapsIndex;
        public bool OnGround;
        public double GearExtendedPct;

        public uint SimulationRate;
        public bool NavigationLights;
        public bool BeaconLights;
        public bool TaxiLights;
        public bool StrobeLights;
        public bool LandingLights;
        public bool WingLights;
    }
}
