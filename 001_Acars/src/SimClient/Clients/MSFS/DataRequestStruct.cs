/*
 * Holds one sample of flight data in a fixed unmanaged layout: date and time, position and
 * attitude, speeds and G force, weight and fuel, brake, flaps and gear, simulation rate, engine
 * values and lights. With LayoutKind.Sequential and Pack = 1 the fields sit in declared order with
 * no padding, so any data block copied into it must supply the same values in the same order and
 * sizes; moving or retyping a field shifts every later one.
 */
using System.Runtime.InteropServices;
using Acars.Messages;
using Acars.Utils;
using AcarsLib.Enums;
using Microsoft.FlightSimulator.SimConnect;
using NLog;

namespace Acars.SimClient.Clients.MSFS;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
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

    // to add and subtract to HeadingMagnetic to arrive at True heading
    public double MagVar;

    public double GroundSpeed;
    public double IndicatedSpeed;

    public double VerticalSpeed;
    public double GForce;

    /// <summary>
    /// A bool field marshals by default as a 4-byte Win32 BOOL, so each takes four bytes in the
    /// block.
    /// </summary>
    public bool UnlimitedFuel;
    public double TotalWeight;
    public double FuelQuantity;

    public bool ParkingBrake;
    public uint FlapsIndex;
    public bool OnGround;
    public double GearExtendedPct;

    public uint SimulationRate;

    public bool SlewActive;

    public int EngineType;
    public int EngineCount;


    /// <summary>
    /// These engine values are 4-byte floats among 8-byte doubles, so their declared type matters
    /// to the layout.
    /// </summary>
    public float TurbEng1N2;
    public float TurbEng2N2;
    public float TurbEng3N2;
    public float TurbEng4N2;

    public float PropEng1N2;
    public float PropEng2N2;
    public float PropEng3N2;
    public float PropEng4N2;

    public float TurbEng1FuelFlow;
    public float TurbEng2FuelFlow;
    public float TurbEng3FuelFlow;
    public float TurbEng4FuelFlow;

    public float PropEng1FuelFlow;
    public float PropEng2FuelFlow;
    public float PropEng3FuelFlow;
    public float PropEng4FuelFlow;

    // Lights
    public bool NavigationLights;
    public bool BeaconLights;
    public bool TaxiLights;
    public bool StrobeLights;
    public bool LandingLights;
    public bool WingLights;
}
