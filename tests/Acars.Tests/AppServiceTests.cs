/*
 * Joins AppService with the real database, the Flurl client, the state manager and the services,
 * as the program does. It runs against the fixture server or an address that does not answer. It
 * checks that settings round-trip and what LoadData leaves in state and storage when it fails.
 * Every Start saves MSFS settings first, so each test begins from saved settings in the run's
 * shared database.
 */
using Acars.Database;
using Acars.Events;
using Acars.Models;
using Acars.Services;
using AcarsLib.Enums;
using AcarsLib.Licensing;
using Prism.Events;
using Xunit;
using FlurlApiClient = Acars.ApiClient.Flurl.ApiClient;

namespace Acars.Tests;

/// <summary>
/// Settings and the start-up data load, through the services as the program joins them. They
/// share the run's one settings database, so they run one at a time.
/// </summary>
[Collection("settings database")]
public class AppServiceTests : IClassFixture<AirlineApiFixture>
{
    private readonly AirlineApiFixture _api;

    public AppServiceTests(AirlineApiFixture api)
    {
        _api = api;
    }

    /// <summary>
    /// These are the parts the tests read after a start.
    /// </summary>
    private sealed record Program(AppService App, AppStateManager State, IEventAggregator Events, DatabaseInterface Database);

    private static Program Start(string airlineUrl, string apiKey = AirlineApiFixture.ApiKey)
    {
        var events = new EventAggregator();
        var config = new AppConfig(false) { AirlineUrl = airlineUrl, ApiKey = apiKey };
        var database = new DatabaseInterface(config);
        var state = new AppStateManager(events);
        var app = new AppService(config, state, new AirlineService(database), new FlurlApiClient(events, config),
            database, events, null, new UserService(database), new LicenseService(database));
        // Saving here overwrites whatever earlier tests left in the shared settings database.
        app.SaveSettings(new Settings { SimType = SimType.Msfs, FlightSimulatorPath = "C:/MSFS" });
        return new Program(app, state, events, database);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var app = Start(_api.Url).App;

        // SimType None counts as not saved.
        app.SaveSettings(new Settings { SimType = SimType.None });
        Assert.False(app.SettingsSaved());
        Assert.False(app.AreSettingsSaved());

        app.SaveSettings(new Settings { SimType = SimType.XPlane, XPlanePath = "C:/X-Plane 12" });
        Assert.True(app.SettingsSaved());
        Assert.True(app.AreSettingsSaved());

        var loaded = app.LoadSettings();
        Assert.Equal(SimType.XPlane, loaded.SimType);
        // For X-Plane, SimulatorPath returns XPlanePath.
        Assert.Equal("C:/X-Plane 12", loaded.SimulatorPath);
    }

    [Fact]
    public async Task TheLicenceCheckRefusesTheAirlineWhileItsDataLoads()
    {
        var program = Start(_api.Url);
        var licence = new List<bool>();
        // Each published licence status is collected in order.
        program.Events.GetEvent<LicenseStatus>().Subscribe(licence.Add);

        await program.App.LoadData();

        Assert.False(program.App.IsLoaded);
        Assert.Equal("Invalid license: License key was not found, contact your VA administrator", program.App.LoadingError);
        // Exactly one status is published: false.
        Assert.Equal(new[] { false }, licence);
        Assert.False(program.State.ValidLicense());
        Assert.Null(program.State.Config);

        // The pilot and the airlines load beside the check, and are kept for later starts.
        Assert.Equal("Jane Pilot", program.State.User.Name);
        // The user and the airlines were loaded and saved even though the licence check failed.
        Assert.Equal(3, program.State.Airlines.Count);
        Assert.Equal("VAA0007", new UserService(program.Database).Load().Ident);
        Assert.Equal(3, new AirlineService(program.Database).Load().Count);
    }

    [Fact]
    public async Task AWrongKeyOrUrlStopsTheLoad()
    {
        var wrongKey = Start(_api.Url, "wrong-key");
        await wrongKey.App.LoadData();
        Assert.False(wrongKey.App.IsLoaded);
        // Whichever of the config and the pilot fails first is reported.
        Assert.Contains(wrongKey.App.LoadingError, new[]
        {
            "Error connecting to phpVMS: Invalid API key", "Couldn't load user, please check URL and API key"
        });

        var unreachable = Start("http://127.0.0.1:9");
        // Airlines saved before the load must still reach State after the load fails.
        new AirlineService(unreachable.Database).Save(new AirlineCollection { new Airline { RemoteId = 5, Name = "Cached Air" } });
        await unreachable.App.LoadData();
        Assert.False(unreachable.App.IsLoaded);
        Assert.NotEmpty(unreachable.App.LoadingError);
        Assert.Equal("Cached Air", Assert.Single(unreachable.State.Airlines).Name);
    }
}
