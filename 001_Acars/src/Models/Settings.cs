/*
 * Keeps the user's application settings in one database document: the chosen simulator, its
 * install paths, display options, the last sync time, a free-form string store and per-simulator
 * scenery timestamps. Most properties write through SetProperty on a backing field. SimulatorPath
 * picks the path that matches SimType.
 */
using System;
using System.Collections.Generic;
using Acars.AirportDatabase;
using Acars.Models.Converters;
using Acars.Views.Components;
using AcarsLib.Enums;
using AcarsLib.Models;
using LiteDB;

namespace Acars.Models;

[Serializable]
public class Settings : Model
{
    [BsonId] public int Id { get; set; }
    private SimType _simType;

    public SimType SimType
    {
        get => _simType;
        set => SetProperty(ref _simType, value);
    }

    /// <summary>
    /// Metric unless a stored value overrides it.
    /// </summary>
    private DisplayUnit _displayUnit = DisplayUnit.Metric;

    public DisplayUnit DisplayUnit
    {
        get => _displayUnit;
        set => SetProperty(ref _displayUnit, value);
    }

    private string _p3dPath;

    public string Prepar3dPath
    {
        get => _p3dPath;
        set => SetProperty(ref _p3dPath, value);
    }

    private string _xpPath;

    public string XPlanePath
    {
        get => _xpPath;
        set => SetProperty(ref _xpPath, value);
    }

    private string _xpConnectionAddress;

    public string XPlaneConnectionAddress
    {
        get => _xpConnectionAddress;
        set => SetProperty(ref _xpConnectionAddress, value);
    }

    /// <summary>
    /// Unlike its neighbours, this is a plain auto-property and does not go through SetProperty.
    /// </summary>
    public string FsuipcAddress { get; set; }

    private string _fsPath;

    public string FlightSimulatorPath
    {
        get => _fsPath;
        set => SetProperty(ref _fsPath, value);
    }

    private MsFsScanMode _scanMode;

    public MsFsScanMode MsFsScanMode
    {
        get => _scanMode;
        set => SetProperty(ref _scanMode, value);
    }

    private string _fsxPath;

    public string FsxPath
    {
        get => _fsxPath;
        set => SetProperty(ref _fsxPath, value);
    }

    private string _fs9Path;

    public string Fs9Path
    {
        get => _fs9Path;
        set => SetProperty(ref _fs9Path, value);
    }

    private string _lastSyncTime;

    public string LastSyncTime
    {
        get => _lastSyncTime;
        set => SetProperty(ref _lastSyncTime, value);
    }

    /// <summary>
    /// Defaults to true, so updates stay on until turned off.
    /// </summary>
    private bool _discordStatusUpdate = true;

    public bool DiscordStatusUpdate
    {
        get => _discordStatusUpdate;
        set => SetProperty(ref _discordStatusUpdate, value);
    }

    private UserTheme _userTheme;

    public UserTheme UserTheme
    {
        get => _userTheme;
        set => SetProperty(ref _userTheme, value);
    }

    /// <summary>
    /// Not stored, since it is derived from SimType and the path fields. Reading it throws
    /// ArgumentException when SimType is Unknown or has no case, so check SimType first.
    /// </summary>
    [BsonIgnore]
    public string SimulatorPath
    {
        get => SimType switch
        {
            SimType.Prepar3d => Prepar3dPath,
            SimType.FSX => FsxPath,
            SimType.FS9 => Fs9Path,
            SimType.XPlane => XPlanePath,
            SimType.MSFS => FlightSimulatorPath,
            SimType.Unknown => throw new ArgumentException("Unknown simulator"),
            _ => throw new ArgumentException("Unknown simulator")
        };
    }

    /// <summary>
    /// Adds the key or overwrites its existing value.
    /// </summary>
    public void SetKvp(string key, string value)
    {
        KvpStore[key] = value;
    }

    /// <summary>
    /// Returns defaultValue when the key is absent, e.g. GetKvp("x", "1") on an empty store gives
    /// "1". A null key makes the dictionary throw.
    /// </summary>
    public string GetKvp(string key, string defaultValue = "")
    {
        return KvpStore.ContainsKey(key) ? KvpStore[key] : defaultValue;
    }

    /// <summary>
    /// Starts as an empty dictionary, so SetKvp and GetKvp work on a new instance without setup.
    /// </summary>
    public Dictionary<string, string> KvpStore { get; set; } = new();

    /// <summary>
    /// These stay DateTime.MinValue until assigned.
    /// </summary>
    public DateTime P3DSceneryModifiedTime { get; set; }
    public DateTime XPlaneSceneryModifiedTime { get; set; }
    public DateTime FlightSimSceneryModifiedTime { get; set; }
    public DateTime FsxSceneryModifiedTime { get; set; }
    public DateTime Fs9SceneryModifiedTime { get; set; }
}
