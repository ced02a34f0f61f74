using Acars.Events;
using Acars.SimClient;
using Acars.SimClient.Features;
using Acars.Utils;
using AcarsLib.Enums;
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using Prism.Events;
using XPlanePlugin;
using Xunit;

namespace Acars.Tests;

/// <summary>
/// Each simulator client through SimManager, in the order PirepController drives it, against the
/// simulator stand-ins fed from the scenarios in Sim/. The stand-ins are process-wide, so these
/// tests run one at a time.
/// </summary>
[Collection("settings database")]
public class SimManagerTests : IDisposable
{
    private readonly EventAggregator _events = new();
    private readonly List<AcarsStartRequest> _starts = new();
    private readonly List<AcarsDataRequest> _samples = new();
    private readonly SimManager _sim;
    private AircraftFeatures _features;

    public SimManagerTests()
    {
        _events.GetEvent<StartRequest>().Subscribe(s => { lock (_starts) _starts.Add(s); });
        _events.GetEvent<AcarsDataUpdate>().Subscribe(d => { lock (_samples) _samples.Add(d); });
        _sim = new SimManager(_events);
    }

    public void Dispose()
    {
        _sim.Stop();
        FsuipcMemory.Unload();
        SimConnectFeed.Unload();
    }

    private static string Scenario(string name) => Path.Combine(AppContext.BaseDirectory, "Sim", name);

    /// <summary>
    /// PirepController's start: config map, connect, start request; pump runs the simulator's
    /// message loop where it has one.
    /// </summary>
    private AcarsStartRequest Start(SimType simType, string address, Action pump = null)
    {
        var features = _features = new AircraftFeatures();
        var configMap = new ConfigMap.ConfigMap(simType, features);
        _sim.SetConfigMapper(configMap);
        _sim.SetRetry(false);
        _sim.ConfigureSim(simType, features);
        Assert.True(_sim.Connect(address, true));

        _sim.StartupRequest();
        pump?.Invoke();
        var start = Assert.Single(_starts);

        _sim.SetConfigMapper(configMap);
        features.Title = start.Title;
        features.LoadFlapsConfigurations("B738", start.Title, "");
        _sim.ConfigureDataRequest(start);
        _sim.StartDataRequests();
        return start;
    }

    private AcarsDataRequest WaitForSample(Func<AcarsDataRequest, bool> match)
    {
        for (var i = 0; i < 400; i++)
        {
            lock (_samples)
            {
                var found = _samples.FirstOrDefault(match);
                if (found != null)
                {
                    return found;
                }
            }

            Thread.Sleep(50);
        }

        throw new TimeoutException($"No such sample among {_samples.Count}");
    }

    [Fact]
    public void XPlaneStreamsFromThePluginOnLoopback()
    {
        using var plugin = new XPlanePluginPeer(Scenario("xplane.json"), Configuration.Values.Sim.XPlane.PluginVersion);
        plugin.Start("127.0.0.1", 49100);

        var start = Start(SimType.XPlane, "127.0.0.1");

        Assert.Equal("Boeing 737-800", start.Title);
        Assert.Equal(51.4775, start.Latitude.DecimalDegrees, 4);
        Assert.True(start.OnGround);
        Assert.True(start.ParkBrake);
        Assert.Equal("5", _features.GetFlapsString(3));

        var parked = WaitForSample(d => d.OnGround);
        Assert.Equal(-0.4614, parked.Longitude, 4);
        Assert.True(parked.NavigationLights);
        Assert.False(parked.LandingLights);
        Assert.Equal(60.75, parked.EngineN2Average);

        var airborne = WaitForSample(d => !d.OnGround);
        Assert.Equal(51.5, airborne.Latitude, 4);
        Assert.Equal(1500.5, airborne.PlaneAltitude);
        Assert.True(airborne.LandingLights);
        Assert.False(airborne.TaxiLights);
        Assert.True(airborne.GearUp);
    }

    [Fact]
    public void MsfsStreamsFromTheSimConnectFeed()
    {
        SimConnectFeed.Load(Scenario("msfs.json"));

        var start = Start(SimType.MSFS, "", _sim.ReceiveSimConnectMessage);

        Assert.Equal("Airbus A320 Neo Asobo", start.Title);
        Assert.Equal(new DateTime(2024, 4, 9, 10, 0, 0, DateTimeKind.Utc), start.DateTime);
        Assert.True(start.OnGround && start.ParkBrake);

        // The window's message loop: each message brings the feed's next frame.
        _sim.ReceiveSimConnectMessage();
        var parked = WaitForSample(d => d.OnGround);
        Assert.Equal(47.4502, parked.Latitude);
        Assert.Equal(60.3, parked.EngineN2Average, 1);
        Assert.True(parked.TaxiLights && parked.BeaconLights);
        Assert.False(parked.LandingLights);

        _sim.ReceiveSimConnectMessage();
        var airborne = WaitForSample(d => !d.OnGround);
        Assert.Equal(2500.0, airborne.PlaneAltitude);
        Assert.Equal(1500.0, airborne.VerticalSpeedDbl);
        Assert.True(airborne.LandingLights && airborne.StrobeLights);
        Assert.False(airborne.TaxiLights);

        // The simulator pauses; it sends no data while paused.
        _sim.ReceiveSimConnectMessage();
        Assert.Equal(2500.0, WaitForSample(d => d.Paused).PlaneAltitude);
    }

    [Fact]
    public void FsxStreamsFromTheFsuipcMemoryWithLightsFromTheConfigMap()
    {
        FsuipcMemory.Load(Scenario("fsx.json"));

        var start = Start(SimType.FSX, "");

        Assert.Equal("Boeing 737-800", start.Title);
        Assert.Equal(270, start.Heading);
        Assert.Equal(new DateTime(2024, 4, 10, 10, 0, 0, DateTimeKind.Utc), start.DateTime);

        // Lights 0x0D0C = nav, beacon and taxi.
        var parked = WaitForSample(d => d.OnGround);
        Assert.Equal(83.0, parked.PlaneAltitude, 0);
        Assert.True(parked.NavigationLights && parked.BeaconLights && parked.TaxiLights);
        Assert.False(parked.LandingLights);
        Assert.False(parked.StrobeLights);

        // Lights = nav, beacon, landing and strobe; climbing at 1800 ft/min.
        var airborne = WaitForSample(d => !d.OnGround);
        Assert.Equal(1500, airborne.PlaneAltitude, 0);
        Assert.Equal(1800, airborne.VerticalSpeedDbl, 0);
        Assert.True(airborne.NavigationLights && airborne.LandingLights && airborne.StrobeLights);
        Assert.False(airborne.TaxiLights);
    }

    [Fact]
    public void EveryFsuipcSimulatorTheSettingsOfferConnects()
    {
        FsuipcMemory.Load(Scenario("fsx.json"));

        foreach (var simType in new[] { SimType.FSX, SimType.FS9, SimType.Prepar3D })
        {
            var sim = new SimManager(_events);
            sim.SetRetry(false);
            sim.ConfigureSim(simType, new AircraftFeatures());
            Assert.True(sim.Connect("", true));
            sim.Stop();
        }
    }

    [Fact]
    public void AnUnknownOrAbsentSimulatorIsRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => _sim.ConfigureSim(SimType.None, new AircraftFeatures()));
        Assert.False(_sim.Connect());

        // No simulator behind SimConnect: the client's error is a failed connection.
        _sim.SetRetry(false);
        _sim.ConfigureSim(SimType.MSFS, new AircraftFeatures());
        Assert.False(_sim.Connect());
        Assert.Throws<SimClientError>(() => _sim.Connect("", true));
    }

    [Fact]
    public void LandingRateIsReadBackFromTheTouchdownSequence()
    {
        var buffer = new AcarsDataBuffer();
        buffer.SetSimType(SimType.XPlane);
        foreach (var vs in new[] { -700.0, -180.0, -220.0, 40.0 })
        {
            buffer.Add(new AcarsDataRequest { VerticalSpeedDbl = vs });
        }

        // The newest rate after touchdown is positive, so the two before it are averaged.
        Assert.Equal(-200, buffer.GetLandingRate());

        // FSUIPC simulators report the touchdown rate itself.
        var fsx = new AcarsDataBuffer();
        fsx.SetSimType(SimType.FSX);
        fsx.Add(new AcarsDataRequest { VerticalSpeedDbl = 30, VerticalSpeedTouchdown = -150 });
        Assert.Equal(-150, fsx.GetLandingRate());
    }
}
