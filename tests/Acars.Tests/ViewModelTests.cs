/*
 * Exercises the view models' own logic, each test building its dependencies by hand or through a
 * container. Flight search and settings go through a client pointed at the class fixture's airline
 * API server. The settings test drives everything by publishing events on one EventAggregator and
 * waits on what other events report. The validation test replaces the process-wide
 * ContainerLocator.Container, which the validations resolve from. Commands start their loads
 * without awaiting them, so assertions follow a poll with Until or a wait on a
 * TaskCompletionSource.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Acars.ApiClient;
using Acars.Database;
using Acars.Events;
using Acars.Models;
using Acars.Rules;
using Acars.Services;
using Acars.Services.Interface;
using Acars.Views.Components;
using Acars.Views.ViewModels;
using Acars.Views.ViewModels.Scriban;
using Acars.Views.ViewModels.Validations;
using AcarsLib.Enums;
using AcarsLib.Interfaces;
using AcarsLib.Licensing;
using AcarsLib.SimObjects;
using Prism.Events;
using Prism.Ioc;
using Prism.Unity;
using Xunit;
using FlurlApiClient = Acars.ApiClient.Flurl.ApiClient;

namespace Acars.Tests;

/// <summary>
/// The view models' own logic, as the screens drive it through their commands and events. The
/// settings screen saves into the run's one settings database, so these run in its collection.
/// </summary>
[Collection("settings database")]
public class ViewModelTests : IClassFixture<AirlineApiFixture>
{
    /// <summary>
    /// One server per test class, shared by every test here; its Url and the fixture's ApiKey go
    /// into each AppConfig.
    /// </summary>
    private readonly AirlineApiFixture _api;

    public ViewModelTests(AirlineApiFixture api)
    {
        _api = api;
    }

    /// <summary>
    /// The commands start their loads without waiting on them; waits until the condition holds.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        // 800 tries at 25 ms give up after about 20 seconds instead of hanging.
        for (var i = 0; i < 800 && !condition(); i++)
        {
            await Task.Delay(25);
        }

        // Checks the condition once more, so a timeout fails the test rather than returning
        // quietly.
        Assert.True(condition());
    }

    [Fact]
    public async Task FlightSearchPagesThroughTheResultsKeepingTheFilters()
    {
        var events = new EventAggregator();
        var client = new FlurlApiClient(events, new AppConfig(false) { AirlineUrl = _api.Url, ApiKey = AirlineApiFixture.ApiKey });
        client.CreateClient("", ApiVersion.Default);
        var search = new FlightSearchViewModel(events, client) { DepartureIcao = "KJFK" };

        search.SearchFlights.Execute(null);
        // The fixture's flights from KJFK fill two pages: KBOS and EGLL on the first, KLAX alone
        // on the second.
        await Until(() => search.PageLabel == "page 1/2");
        Assert.Equal(new[] { "KBOS", "EGLL" }, search.Flights.Select(f => f.ArrivalICAO));

        search.NextPage.Execute(null);
        await Until(() => search.PageLabel == "page 2/2");
        Assert.Equal("KLAX", Assert.Single(search.Flights).ArrivalICAO);

        // No page past the last; back to the first.
        search.NextPage.Execute(null);
        // Had NextPage gone past page 2, this one PreviousPage would not land back on page 1 with
        // its two flights.
        search.PreviousPage.Execute(null);
        await Until(() => search.PageLabel == "page 1/2");
        Assert.Equal(2, search.Flights.Count);
    }

    [Fact]
    public async Task SettingsSaveCheckTheServerAndTheFolderThenTheScanLoadsTheAirports()
    {
        // A throwaway scenery folder per run, so scans never read another run's files.
        var folder = Path.Combine(Path.GetTempPath(), $"p3d-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        File.WriteAllLines(Path.Combine(folder, "Runways.xml"), new[]
        {
            "<data>", "<ICAO id=\"KPPP\">", "<ICAOName>Settings Field</ICAOName>", "<Latitude>40.5</Latitude>",
            "<Longitude>-75.5</Longitude>", "<Altitude>300</Altitude>", "</ICAO>", "</data>"
        });
        // Empty companion files; the scan below still loads the one airport from Runways.xml.
        File.WriteAllText(Path.Combine(folder, "R5.csv"), "");
        File.WriteAllText(Path.Combine(folder, "G5.csv"), "");

        var events = new EventAggregator();
        var config = new AppConfig(false) { AirlineUrl = _api.Url, ApiKey = AirlineApiFixture.ApiKey };
        var database = new DatabaseInterface(config);
        var state = new AppStateManager(events);
        // No window here to show the in-app notifications in.
        state.InAppNotifier.Dispose();
        var app = new AppService(config, state, new AirlineService(database), new FlurlApiClient(events, config),
            database, events, null, new UserService(database), new LicenseService(database));
        var airports = new AirportDatabase.AirportDatabase(state, app);
        var settings = new SettingsViewModel(airports, config, app, state, events, new FlurlApiClient(events, config));
        // TrySetResult lets repeated events fire without throwing once a source has completed.
        var prompted = new TaskCompletionSource();
        var scanned = new TaskCompletionSource();
        var reloads = 0;
        events.GetEvent<PromptForSceneryUpdate>().Subscribe(_ => prompted.TrySetResult());
        // A ProgressShow with Open false means the wait dialog closed, taken here as the end of a
        // scan.
        events.GetEvent<ProgressShow>().Subscribe(p => { if (!p.Open) scanned.TrySetResult(); });
        // Interlocked because the handler may run on a thread other than the test's.
        events.GetEvent<ChangeTab>().Subscribe(_ => Interlocked.Increment(ref reloads));
        var themes = new List<UserTheme>();
        events.GetEvent<ChangeApplicationTheme>().Subscribe(themes.Add);

        settings.Settings.SimType = SimType.P3D;
        settings.Settings.Prepar3dPath = folder;
        settings.Settings.UserTheme = UserTheme.Dark;
        // Waiting on PromptForSceneryUpdate is the sign that this save went through.
        events.GetEvent<SaveSettings>().Publish(true);
        await prompted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(folder, app.LoadSettings().Prepar3dPath);
        // Exactly one theme event for one save.
        Assert.Equal(UserTheme.Dark, Assert.Single(themes));

        events.GetEvent<ResyncScenery>().Publish(true);
        await scanned.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The file gives "KPPP" and the lookup uses "kppp", so the assertion shows ids match
        // regardless of case.
        Assert.Equal("Settings Field", airports.Airports.FindById("kppp").Name);
        Assert.NotNull(app.LoadSettings().LastSyncTime);

        // Each save reloads the airline's data (the licence refuses it, back to the settings tab).
        await Until(() => reloads == 2);

        // Saved once, the settings on screen are the app state's: a changed theme still applies.
        settings.Settings.UserTheme = UserTheme.Light;
        events.GetEvent<SaveSettings>().Publish(true);
        await Until(() => themes.Last() == UserTheme.Light);

        // A scan that fails on a malformed runway file still closes the wait dialog.
        var failed = new TaskCompletionSource();
        // A fresh source, because scanned already completed and would let the wait below pass at
        // once.
        events.GetEvent<ProgressShow>().Subscribe(p => { if (!p.Open) failed.TrySetResult(); });
        // Unclosed XML, so reading the runway file fails.
        File.WriteAllText(Path.Combine(folder, "Runways.xml"), "<data");
        events.GetEvent<ResyncScenery>().Publish(true);
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // MSFS keeps the folder picked for it.
        settings.Settings.SimType = SimType.Msfs;
        settings.Settings.FlightSimulatorPath = folder;
        events.GetEvent<SaveSettings>().Publish(true);
        // Polled, since the save finishes after Publish returns.
        await Until(() => app.LoadSettings().SimType == SimType.Msfs);
        Assert.Equal(folder, app.LoadSettings().FlightSimulatorPath);
    }

    [Fact]
    public void TheSummaryWritesItsDatesInEnglishOnAnyCulture()
    {
        // Under de-DE the month must not take its German form: 5 March 2024 becomes "05", "MAR",
        // "2024".
        TestRoot.InCulture("de-DE", () => Assert.Equal("05MAR2024", Formatter.FormatDate(new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc))));
    }

    [Fact]
    public void TheFormsValidationsCheckTheNumberTheAirportsAndTheFares()
    {
        // The validations reach the airport database and the state through the container, as App
        // registers them.
        var container = new UnityContainerExtension();
        // Singletons, so the AirportDatabase resolved below is the same instance the validations
        // reach.
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        container.RegisterSingleton<AppStateManager, AppStateManager>();
        container.RegisterSingleton<IDatabaseInterface, DatabaseInterface>();
        container.RegisterSingleton<IApiClient, FlurlApiClient>();
        container.RegisterSingleton<IAppService, AppService>();
        container.RegisterSingleton<IAirlineService, AirlineService>();
        container.RegisterSingleton<IUserService, UserService>();
        container.RegisterSingleton<IRulesCollection, RulesCollection>();
        container.RegisterSingleton<AirportDatabase.AirportDatabase, AirportDatabase.AirportDatabase>();
        // Static and process-wide: later code resolving through ContainerLocator gets this
        // container.
        ContainerLocator.Container = container;

        Assert.Equal(ValidationResult.Success, PirepValidation.FlightNumber("100", null));
        Assert.Equal("Must be a number", PirepValidation.FlightNumber("10A", null).ErrorMessage);

        // Nothing added yet, so the empty database gives this message before any ICAO is looked
        // up.
        Assert.Equal("No airports or airport database loaded", PirepValidation.ValidAirport("KPPP", null).ErrorMessage);
        container.Resolve<AirportDatabase.AirportDatabase>().Airports.Add(new FsAirport { ICAO = "KPPP" });
        // Spaces and lower case still pass, so the check trims and ignores case before matching
        // "KPPP".
        Assert.Equal(ValidationResult.Success, PirepValidation.ValidAirport(" kppp ", null));
        Assert.Equal("ICAO \"EGLL\" not found in scenery database", PirepValidation.ValidAirport("EGLL", null).ErrorMessage);

        var state = container.Resolve<AppStateManager>();
        // One blank fare and one of 12 let each rule be shown on its own.
        var fares = new Collection<Fare> { new() { Value = "" }, new() { Value = "12" } };
        state.Config = new RemoteConfig { RequireFaresEntry = false };
        // With entry not required, the blank fare is accepted.
        Assert.Equal(ValidationResult.Success, PirepValidation.ValidateFares(fares, null));
        state.Config.RequireFaresEntry = true;
        Assert.Equal("All fares must be entered", PirepValidation.ValidateFares(fares, null).ErrorMessage);
        // Filling the blank with -1 gets past the "All fares" rule and reaches the negative-value
        // rule.
        fares[0].Value = "-1";
        Assert.Equal("Fare cannot be a negative number", PirepValidation.ValidateFares(fares, null).ErrorMessage);
    }
}
