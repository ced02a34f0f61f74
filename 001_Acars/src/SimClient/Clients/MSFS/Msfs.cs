/*
 * Names the SimConnect data definitions, client events and requests, each beginning with a
 * placeholder member _ so named values start at 1. It also defines notification groups and a
 * packed startup snapshot.
 */
using System.ComponentModel;
using System.Dynamic;
using System.Runtime.InteropServices;
using Acars.ApiClient;
using Acars.ConfigMap;
using Acars.Models;
using Acars.Rules;
using Acars.Services.Interface;
using AcarsLib.Enums;
using Microsoft.FlightSimulator.SimConnect;
using Acars.SimClient.Features;
using AcarsLib.ApiClient.Dto;
using Acars.Utils;
using NLog;
using Acars.Messages;

namespace Acars.SimClient.Clients.MSFS;

public enum Definition
{
    _,
    Startup,
    FlightData,
}

public enum Event
{
    _,
    [Description("SimStart")]
    SimStart,
    [Description("SimStop")]
    SimStop,
    [Description("Pause")]
    Pause,
    [Description("Unpaused")]
    Unpaused,
    [Description("PositionChanged")]
    PositionChanged,
}

public enum Groups
{
    Group1,
    IdPriorityStandard = 1900000000,
}

public enum Request
{
    _,
    Startup,
    FlightDataStartup,
    FlightDataCallback,
}

/// <summary>
/// Startup snapshot in packed sequential layout, with fields in declared order; Title is marshalled
/// inline as a fixed 256-character string, so the incoming block must hold that many characters
/// there.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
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

    public bool OnGround;
    public bool GearRetractable;

    public bool ParkingBrake;
    public int EngineType;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Title;
}
