/*
 * Runs SimManager against each kind of simulator source, each fed from a JSON scenario: X-Plane
 * through XPlanePluginPeer on loopback, MSFS through SimConnectFeed, and FSX, FS9 and Prepar3D
 * through FsuipcMemory. The constructor subscribes to StartRequest and AcarsDataUpdate and
 * collects every start and sample into lists under a lock. Start carries out the controller's
 * order of calls, and WaitForSample polls the collected samples. Dispose stops the manager and
 * unloads both process-wide sources. The last tests check AcarsDataBuffer alone, and
 * ConfigMapXmlReader under de-DE.
 */
using System.Text;
using Acars.ConfigMap.Mappers;
using Acars.Events;
using Acars.SimClient;
using Acars.SimClient.Clients.XPlane;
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
    /// <summary>
    /// Kept so a test can query flaps after Start has returned.
    /// </summary>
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
        // One AircraftFeatures per start, shared by the config map and the sim client.
        var features = _features = new AircraftFeatures();
        var configMap = new ConfigMap.ConfigMap(simType, features);
        // The same mapper is set both before connecting and again after the start request arrives.
        _sim.SetConfigMapper(configMap);
        _sim.SetRetry(false);
        _sim.ConfigureSim(simType, features);
        // With true, a failure throws SimClientError, where Connect() with no arguments returns
        // false, as the refusal test below shows.
        Assert.True(_sim.Connect(address, true));

        // For MSFS, pump is what processes the reply; for the other sources it is null. Exactly
        // one StartRequest must have arrived.
        _sim.StartupRequest();
        pump?.Invoke();
        var start = Assert.Single(_starts);

        _sim.SetConfigMapper(configMap);
        features.Title = start.Title;
        // Flaps are loaded for a B738 with the start's title; the X-Plane test reads flap 3 back
        // as "5".
        features.LoadFlapsConfigurations("B738", start.Title, "");
        _sim.ConfigureDataRequest(start);
        _sim.StartDataRequests();
        return start;
    }

    private AcarsDataRequest WaitForSample(Func<AcarsDataRequest, bool> match)
    {
        // Up to 400 polls of 50 ms, about 20 seconds, returning the first match in arrival order,
        // read under the lock the subscriber writes with.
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
        // Port 49100 on loopback, where the X-Plane client connects.
        plugin.Start("127.0.0.1", 49100);

        var start = Start(SimType.XPlane, "127.0.0.1");

        Assert.Equal("Boeing 737-800", start.Title);
        Assert.Equal(51.4775, start.Latitude.DecimalDegrees, 4);
        // The compass reads magnetic 270; true is that less the variation of -1.5.
        Assert.Equal(270, start.HeadingMagnetic);
        Assert.Equal(271, start.Heading);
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

        // Two zones east the local date is a day on, the UTC date is not.
        var east = WaitForSample(d => d.Longitude == 30.5);
        // The expected value is 23:00 on the start's UTC date, so the sample's DateTime stays UTC
        // while the local date has moved on.
        Assert.Equal(start.DateTime.Date.AddHours(23), east.DateTime);
    }

    [Fact]
    public void MsfsStreamsFromTheSimConnectFeed()
    {
        SimConnectFeed.Load(Scenario("msfs.json"));

        // SimConnect takes no address; ReceiveSimConnectMessage is the pump that delivers the
        // start.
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
        Assert.Equal(432.0, airborne.GroundAltitude);
        Assert.Equal(1500.0, airborne.VerticalSpeedDbl);
        Assert.True(airborne.LandingLights && airborne.StrobeLights);
        Assert.False(airborne.TaxiLights);

        // The simulator pauses; it sends no data while paused.
        _sim.ReceiveSimConnectMessage();
        // The paused sample carries the last altitude, 2500.
        Assert.Equal(2500.0, WaitForSample(d => d.Paused).PlaneAltitude);
    }

    [Fact]
    public void AnMsfsStartBeforeTheSimClockIsSetIsDropped()
    {
        var scenario = Path.GetTempFileName();
        // ZULU YEAR 0 marks a sim clock that is not yet set; one message processes this frame, and
        // no start request comes of it.
        File.WriteAllText(scenario, """{ "frames": [{ "ZULU YEAR": 0, "PLANE LATITUDE": 47.45, "TITLE": "A320" }] }""");
        SimConnectFeed.Load(scenario);
        _sim.SetRetry(false);
        _sim.ConfigureSim(SimType.MSFS, new AircraftFeatures());
        Assert.True(_sim.Connect("", true));

        _sim.StartupRequest();
        _sim.ReceiveSimConnectMessage();
        Assert.Empty(_starts);
    }

    [Fact]
    public void FsxStreamsFromTheFsuipcMemoryWithLightsFromTheConfigMap()
    {
        FsuipcMemory.Load(Scenario("fsx.json"));

        var start = Start(SimType.FSX, "");

        Assert.Equal("Boeing 737-800", start.Title);
        Assert.Equal(270, start.Heading);
        // The variation 0x02A0 is east-positive (-1.5 here): magnetic is true less it.
        Assert.Equal(271, start.HeadingMagnetic);
        Assert.Equal(new DateTime(2024, 4, 10, 10, 0, 0, DateTimeKind.Utc), start.DateTime);

        // Lights 0x0D0C = nav, beacon and taxi.
        var parked = WaitForSample(d => d.OnGround);
        // Compared to whole feet.
        Assert.Equal(83.0, parked.PlaneAltitude, 0);
        Assert.Equal(271, parked.HeadingMagnetic);
        Assert.True(parked.NavigationLights && parked.BeaconLights && parked.TaxiLights);
        Assert.False(parked.LandingLights);
        Assert.False(parked.StrobeLights);

        // Lights = nav, beacon, landing and strobe; climbing at 1800 ft/min.
        var airborne = WaitForSample(d => !d.OnGround);
        Assert.Equal(1500, airborne.PlaneAltitude, 0);
        // Vertical speed is checked in feet per minute, to the nearest whole number.
        Assert.Equal(1800, airborne.VerticalSpeedDbl, 0);
        Assert.True(airborne.NavigationLights && airborne.LandingLights && airborne.StrobeLights);
        Assert.False(airborne.TaxiLights);
    }

    [Fact]
    public void EveryFsuipcSimulatorTheSettingsOfferConnects()
    {
        // One scenario serves FSX, FS9 and Prepar3D; each gets its own SimManager on the shared
        // _events and is stopped before the next.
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
        // SimType.None throws when configured, and the unconfigured manager's Connect() returns
        // false.
        Assert.Throws<ArgumentOutOfRangeException>(() => _sim.ConfigureSim(SimType.None, new AircraftFeatures()));
        Assert.False(_sim.Connect());

        // No simulator behind SimConnect: the client's error is a failed connection.
        _sim.SetRetry(false);
        _sim.ConfigureSim(SimType.MSFS, new AircraftFeatures());
        Assert.False(_sim.Connect());
        Assert.Throws<SimClientError>(() => _sim.Connect("", true));

        // A stopped link connects anew, so a simulator gone since is refused.
        FsuipcMemory.Load(Scenario("fsx.json"));
        _sim.ConfigureSim(SimType.FSX, new AircraftFeatures());
        Assert.True(_sim.Connect("", true));
        _sim.Stop();
        FsuipcMemory.Unload();
        Assert.Throws<SimClientError>(() => _sim.Connect("", true));
    }

    [Fact]
    public void LandingRateIsReadBackFromTheTouchdownSequence()
    {
        var buffer = new AcarsDataBuffer();
        buffer.SetSimType(SimType.XPlane);
        // The last rate, 40, is positive, so (-180 + -220) / 2 = -200; the -700 before them plays
        // no part.
        foreach (var vs in new[] { -700.0, -180.0, -220.0, 40.0 })
        {
            buffer.Add(new AcarsDataRequest { VerticalSpeedDbl = vs });
        }

        // The newest rate after touchdown is positive, so the two before it are averaged.
        Assert.Equal(-200, buffer.GetLandingRate());

        // FSUIPC simulators report the touchdown rate itself.
        var fsx = new AcarsDataBuffer();
        fsx.SetSimType(SimType.FSX);
        // The FSX buffer returns -150 from VerticalSpeedTouchdown and ignores VerticalSpeedDbl's
        // 30.
        fsx.Add(new AcarsDataRequest { VerticalSpeedDbl = 30, VerticalSpeedTouchdown = -150 });
        Assert.Equal(-150, fsx.GetLandingRate());
    }

    [Fact]
    public void BeaconTogglingIsAChangeBetweenSamples()
    {
        var steady = new AcarsDataBuffer();
        var toggled = new AcarsDataBuffer();
        foreach (var on in new[] { true, true, true })
        {
            steady.Add(new AcarsDataRequest { BeaconLights = on });
        }

        // The change from on to off between the second and third samples counts as toggling; three
        // equal samples do not.
        foreach (var on in new[] { true, true, false, false })
        {
            toggled.Add(new AcarsDataRequest { BeaconLights = on });
        }

        Assert.False(steady.BeaconLightsToggling());
        Assert.True(toggled.BeaconLightsToggling());
    }

    /// <summary>
    /// Config-map keys with a fractional or negative Value, read where the decimal separator is a
    /// comma; values sent to X-Plane keep a decimal point there too.
    /// </summary>
    [Fact]
    public void ConfigMapAndDatarefValuesKeepTheirNumbers()
    {
        // Everything runs under de-DE, so the XML parsing and the dataref bytes are both tested
        // with a comma decimal separator.
        TestRoot.InCulture("de-DE", () =>
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "ConfigMap.xml"), """
                <ConfigMap><Simulator Name="X-Plane"><Features>
                  <NavigationLights><Key Type="Double" Key="test/nav" Value="0.5" /></NavigationLights>
                  <BeaconLights><Key Type="Int" Key="test/beacon" Value="-1" /></BeaconLights>
                </Features></Simulator></ConfigMap>
                """);
            var sets = new Dictionary<AircraftFeature, FeatureValue>();
            // sets is passed by ref and filled with the features found in the file.
            new ConfigMapXmlReader(folder, SimType.XPlane, ref sets).ReadConfigMapFile();

            var nav = (FeatureValueData<double>)sets[AircraftFeature.NAV].GetFeatureValueWrappers().Single();
            // The wrapper gets a DRef built from its lookup key, test/nav, before its value is set
            // and checked.
            nav.DRef = new DRef<double>(nav.LookupKey);
            nav.Value = 0.5;
            Assert.True(nav.IsValueValid());
            Assert.Equal(new[] { -1 }, sets[AircraftFeature.BEACON].GetFeatureValueWrappers().Single().GetIntValues());

            // The SETD message bytes end in 0.5 written with a dot, not 0,5.
            Assert.EndsWith("0.5", Encoding.ASCII.GetString(nav.DRef.GetDrefBytes("SETD")));
        });
    }
}
