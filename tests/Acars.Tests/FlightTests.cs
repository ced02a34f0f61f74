using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Acars.Controllers;
using Acars.Database;
using Acars.Events;
using Acars.Models;
using Acars.Rules;
using Acars.Services;
using Acars.SimClient;
using Acars.Utils;
using Acars.Views.ViewModels;
using AcarsLib.Enums;
using Prism.Events;
using XPlanePlugin;
using Xunit;
using AirportDb = Acars.AirportDatabase.AirportDatabase;
using FlurlApiClient = Acars.ApiClient.Flurl.ApiClient;
using FlightStateMachine = Acars.StateMachine.StateMachine;

namespace Acars.Tests;

/// <summary>
/// A flight from start to filed, through the program's own classes wired as App wires them,
/// against the airline API stand-in and the X-Plane plugin peer on loopback. The flight flies
/// Sim/flight.json between two airports of a small X-Plane scenery.
/// </summary>
[Collection("settings database")]
public class FlightTests : IClassFixture<AirlineApiFixture>, IDisposable
{
    private readonly AirlineApiFixture _api;
    private readonly EventAggregator _events = new();
    private readonly AppStateManager _state;
    private readonly PirepService _pirepService;
    private readonly AirportDb _airports;
    private readonly SimManager _sim;
    private readonly PirepController _controller;
    private readonly FlightStateMachine _machine;
    private readonly SummaryViewModel _summary;
    /// <summary>
    /// Each phase the state machine announces, with consecutive repeats dropped; additions are made
    /// under a lock on the list.
    /// </summary>
    private readonly List<PirepState> _phases = new();
    private readonly List<string> _errors = new();
    /// <summary>
    /// Set only by StartPlugin, so tests that never start the peer leave it null, which Dispose
    /// allows for.
    /// </summary>
    private XPlanePluginPeer _plugin;

    public FlightTests(AirlineApiFixture api)
    {
        _api = api;
        var config = new AppConfig(false) { AirlineUrl = api.Url, ApiKey = AirlineApiFixture.ApiKey };
        var database = new DatabaseInterface(config);
        // The "settings database" collection makes xUnit run this class one test at a time, and
        // never alongside SimManagerTests, which is in the same collection.
        database.LoadDatabaseFile(config.SettingsDatabasePath);
        var client = new FlurlApiClient(_events, config);
        client.CreateClient("", ApiVersion.Default);
        _state = new AppStateManager(_events)
        {
            Settings = new Settings { SimType = SimType.XPlane, XPlanePath = WriteScenery(), XPlaneConnectionAddress = "127.0.0.1" },
            Config = new RemoteConfig()
        };
        _pirepService = new PirepService(_state, client, database, _events);
        var rules = new RulesCollection(_pirepService);
        // The script fires only when airborne, below 10000 ft and faster than 250 kt indicated, so
        // flight.json has to pass through that window for the OVERSPEED log asserted later.
        File.WriteAllText(Files.ConfigPath / "overspeed.lua", """
            ScriptInfo = { Name = "OVERSPEED", Points = 5, Repeatable = false, DelayTime = 0, Cooldown = 0 }
            function Evaluate()
                return not Data.OnGround and Data.PlaneAltitude < 10000 and Data.AirspeedIndicated > 250
            end
            """);
        // The entry's RemoteId matches the script's Name, and it carries 5 points with no delay.
        rules.LoadRules(new RuleCollection { new() { RemoteId = "OVERSPEED", Points = 5, DelayTime = 0 } });
        _airports = new AirportDb(_state, null);
        _airports.CreateAndGenerateDatabase(SimType.XPlane);
        // Generated and loaded up front so that NewPirep can look up XDEP and XARR from the
        // scenery written above.
        _airports.Load();
        _sim = new SimManager(_events);
        _machine = new FlightStateMachine(_state, _events, _pirepService, new RulesService(_state, database, rules));
        _controller = new PirepController(_airports, _state, _events, _sim, _machine, _pirepService, client);
        _summary = new SummaryViewModel(_events, _state);

        // A StateChanged for the phase already last in the list adds nothing.
        _events.GetEvent<StateChanged>().Subscribe(s => { lock (_phases) if (_phases.LastOrDefault() != s) _phases.Add(s); });
        _events.GetEvent<ErrorMessage>().Subscribe(e => { lock (_errors) _errors.Add(e); });
    }

    public void Dispose()
    {
        // The sim link is stopped before the peer is disposed.
        _sim.Stop();
        _plugin?.Dispose();
    }

    /// <summary>
    /// Two airports 22 nm apart, each with a runway and a gate.
    /// </summary>
    private static string WriteScenery()
    {
        var xp = Path.Combine(Path.GetTempPath(), $"flight-scenery-{Guid.NewGuid():N}");
        var pack = Path.Combine(xp, "Custom Scenery", "Test Airports", "Earth nav data");
        Directory.CreateDirectory(pack);
        // In apt.dat, a type-1 row heads an airport (elevation, ident, name), a 100 row is a land
        // runway with both ends' coordinates, a 1300 row is a startup spot with its heading, and
        // 99 ends the file.
        File.WriteAllLines(Path.Combine(pack, "apt.dat"), new[]
        {
            "I", "1100 Version", "",
            "1   83 0 0 XDEP Departure Field",
            "100 45.00 1 0 0.25 1 2 1 09 51.4775 -0.4850 0 0 3 0 1 0 27 51.4775 -0.4330 0 0 3 0 1 0",
            "1300 51.4775 -0.4614 270.0 gate jets A1", "",
            "1   200 0 0 XARR Arrival Field",
            "100 45.00 1 0 0.25 1 2 1 08 51.1481 -0.2100 0 0 3 0 1 0 26 51.1481 -0.1700 0 0 3 0 1 0",
            "1300 51.1481 -0.1903 90.0 gate jets B1", "99"
        });
        return xp;
    }

    private Pirep NewPirep(string departure = "xdep", string arrival = "xarr")
    {
        // The lowercase ids find the scenery's XDEP and XARR, which the summary later shows in
        // upper case.
        var dep = _airports.Airports.FindById(departure);
        var arr = _airports.Airports.FindById(arrival);
        // The flight plan holds only the two airports, with no route.
        return new Pirep
        {
            SimType = SimType.XPlane,
            State = PirepState.Initialized,
            Airline = new Airline { RemoteId = 1, Name = "Virtual Atlantic" },
            Aircraft = new Aircraft { RemoteId = 100, Registration = "N738VA", Icao = "B738" },
            FlightId = "f1",
            FlightNumber = "100",
            FsDepartureAirport = dep,
            FsArrivalAirport = arr,
            FlightPlan = new FlightPlan(dep, arr)
        };
    }

    private void StartPlugin()
    {
        // The peer plays the scenario copied to the test output folder and reports the
        // PluginVersion from Configuration.
        _plugin = new XPlanePluginPeer(Path.Combine(AppContext.BaseDirectory, "Sim", "flight.json"),
            Configuration.Values.Sim.XPlane.PluginVersion);
        // The same address as XPlaneConnectionAddress in Settings.
        _plugin.Start("127.0.0.1", 49100);
    }

    private void WaitFor(Func<bool> done, string what)
    {
        // Polls up to 600 times at 50 ms, about 30 seconds in all, and stops as soon as done()
        // returns true.
        for (var i = 0; i < 600 && !done(); i++)
        {
            Thread.Sleep(50);
        }

        // done() is checked once more, so a condition that became true after the last sleep still
        // passes.
        Assert.True(done(), $"Timed out waiting for {what}; phases: {string.Join(", ", _phases)}; errors: {string.Join(", ", _errors)}");
    }

    private async Task<JsonObject> RemotePirep(string id)
    {
        // A plain HttpClient with the x-api-key header reads the fixture's API directly, without
        // the program's client.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("x-api-key", AirlineApiFixture.ApiKey);
        var body = await http.GetFromJsonAsync<JsonObject>($"{_api.Url}/api/pireps/{id}");
        // The PIREP sits under the response's data property.
        return body!["data"]!.AsObject();
    }

    [Fact]
    public async Task AFlightIsFlownFromTheGateToFiled()
    {
        StartPlugin();
        var filed = false;
        _events.GetEvent<ResetAndClearFlight>().Subscribe(_ => filed = true);
        var pirep = NewPirep();

        // StartPirep returns before the flight ends, so the summary showing a landing rate is what
        // marks arrival.
        _controller.StartPirep(pirep);
        WaitFor(() => _summary.PirepSummary.Contains("Landing rate"), "the summary");

        // The list must be exactly these nine phases in this order, with no Paused among them.
        Assert.Equal(new[]
        {
            PirepState.Boarding, PirepState.TaxiOut, PirepState.Takeoff, PirepState.Enroute, PirepState.Approach,
            PirepState.Final, PirepState.Landed, PirepState.TaxiIn, PirepState.Arrived
        }, _phases);
        Assert.NotEmpty(pirep.RemoteId);
        // -250 is the landing rate this scenario yields.
        Assert.Equal(-250, pirep.LandingRate);
        Assert.Contains(pirep.Logs, l => l.Log.Contains("OVERSPEED"));
        Assert.Contains("XDEP to XARR", _summary.PirepSummary);

        // Filing is triggered by the event; ResetAndClearFlight firing marks it done.
        _events.GetEvent<ControllerFileReport>().Publish(pirep);
        WaitFor(() => filed, "the filing");

        var remote = await RemotePirep(pirep.RemoteId);
        // A filed PIREP reads back as state 1, against 3 after the cancel in the test below.
        Assert.Equal(1, (int)remote["state"]);
        Assert.NotEmpty(remote["positions"]!.AsArray());
        Assert.Contains(remote["logs"]!.AsArray(), l => l!["log"]!.ToString().Contains("OVERSPEED"));
        // Once filed, no saved PIREP is left to load.
        Assert.Null(_pirepService.Load());
    }

    [Fact]
    public void StartIsRefusedWithTheReasonWhenTheSimulatorIsNotRunning()
    {
        // No peer is started, so the connection fails and exactly this message is published.
        _controller.StartPirep(NewPirep());
        WaitFor(() => _errors.Count > 0, "the refusal");

        Assert.Equal("Connection to simulator failed: (Could not connect to AcarsConnect, make sure it's installed and up to date)", _errors[0]);
        // No phase was ever entered.
        Assert.Empty(_phases);
    }

    [Fact]
    public void StartIsRefusedAwayFromTheDepartureAirport()
    {
        StartPlugin();
        // Departure and arrival are swapped, so the aircraft, placed where the first test departs,
        // is not at the given departure XARR.
        var pirep = NewPirep("xarr", "xdep");

        _controller.StartPirep(pirep);
        WaitFor(() => _errors.Count > 0, "the refusal");

        Assert.Equal("Not detected at XARR, please move your aircraft", Assert.Single(_errors));
        // The refused flight never got a server id.
        Assert.Empty(pirep.RemoteId);
        Assert.Empty(_phases);
    }

    [Fact]
    public async Task AFlightCancelledWhilePausedAtTopOfDescentIsCancelledOnTheServerAndDroppedLocally()
    {
        StartPlugin();
        var cleared = false;
        _events.GetEvent<ResetAndClearFlight>().Subscribe(_ => cleared = true);
        var pirep = NewPirep();
        // 30 nm is more than the 22 nm between the airports, so the pause condition already holds
        // when the flight reaches Enroute.
        pirep.PauseAtTod = true;
        pirep.PauseTodDistance = 30;
        _controller.StartPirep(pirep);
        // Enroute within 30 nm of the arrival: the plugin is told to pause, and the flight pauses.
        WaitFor(() => _phases.Contains(PirepState.Paused), "the pause at top of descent");
        // The peer records the commands it receives, and PAUS is among them.
        Assert.Contains("PAUS", _plugin.Commands);

        _events.GetEvent<ControllerCancelFlight>().Publish(pirep);
        WaitFor(() => cleared, "the cancel");

        // The server shows state 3 for the cancelled PIREP, and both the saved copy and the app
        // state are cleared.
        Assert.Equal(3, (int)(await RemotePirep(pirep.RemoteId))["state"]);
        Assert.Null(_pirepService.Load());
        Assert.Null(_state.Pirep);
    }

    [Fact]
    public async Task ASavedArrivedPirepIsResumedToItsSummaryAndFiledOnceItsFaresAreEntered()
    {
        var pirep = NewPirep();
        // Started through the service, not the controller, so no simulator is involved; the PIREP
        // is then forced to Arrived and saved so that Load returns it.
        await _pirepService.StartPirep(pirep);
        pirep.State = PirepState.Arrived;
        _pirepService.Save(pirep);
        var filed = false;
        _events.GetEvent<ResetAndClearFlight>().Subscribe(_ => filed = true);

        // The loaded copy is what gets published, which is why the fare goes onto _state.Pirep
        // rather than onto pirep.
        _events.GetEvent<ControllerResumeFlight>().Publish(_pirepService.Load());
        WaitFor(() => _summary.PirepSummary.Contains("XDEP to XARR"), "the summary");
        // A fare not yet entered stops the filing; once it is entered the report files.
        var fare = new Fare { RemoteId = 1, Name = "Economy" };
        _state.Pirep.Fares.Add(fare);
        // FileReport is awaited directly so the refusal is recorded before the assertion; the
        // later filing goes through the event and has to be polled.
        await _controller.FileReport(_state.Pirep);
        Assert.Equal("All fares must be entered", Assert.Single(_errors));
        Assert.False(filed);
        fare.Value = "120";
        _events.GetEvent<ControllerFileReport>().Publish(_state.Pirep);
        WaitFor(() => filed, "the filing");

        Assert.Equal(1, (int)(await RemotePirep(pirep.RemoteId))["state"]);
        Assert.Null(_pirepService.Load());
    }

    [Fact]
    public void ATriggerTheStateDoesNotPermitIsIgnoredAndAPausedFlightResumesItsPhase()
    {
        _state.Pirep = NewPirep();
        _state.Pirep.State = PirepState.Enroute;
        _machine.Initialize(null, PirepState.Enroute, false);

        // Filing is not a trigger Enroute permits, so it adds no phase.
        _events.GetEvent<StateMachineFire>().Publish(Triggers.Filing);
        // The paused sample moves the machine to Paused; the next, unpaused one returns it to
        // Enroute, the phase before the pause.
        _events.GetEvent<AcarsDataUpdate>().Publish(new AcarsDataRequest { Paused = true, PlaneAltitude = 30000 });
        _events.GetEvent<AcarsDataUpdate>().Publish(new AcarsDataRequest { PlaneAltitude = 30000, Latitude = 51.3 });

        Assert.Equal(new[] { PirepState.Paused, PirepState.Enroute }, _phases);
        // After resuming, PreviousState holds Paused, not the phase before it.
        Assert.Equal(PirepState.Paused, _state.Pirep.PreviousState);
    }
}
