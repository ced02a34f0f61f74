/*
 * Checks how FlightService reads flight plans: X-Plane .fms text in the current and the older
 * layout, a refused .pln file, and a SimBrief plan fetched for flight f1 through the Flurl API
 * client from AirlineApiFixture. Each file test writes its text to a uniquely named temp file with
 * WritePlan. It then loads that file inside WithDecimalComma, so all number parsing runs under
 * de-DE. The SimBrief test builds a client against the fixture's URL and key, fetches the flight,
 * and passes its SimBrief data to LoadFromSimbrief.
 */
using Acars.Models;
using Acars.Services;
using Prism.Events;
using Xunit;
using FlurlApiClient = Acars.ApiClient.Flurl.ApiClient;

namespace Acars.Tests;

/// <summary>
/// Flight plans read through FlightService as the flight form loads them.
/// </summary>
public class FlightPlanTests : IClassFixture<AirlineApiFixture>
{
    /// <summary>
    /// Shared by all tests of the class through xUnit's IClassFixture; only the SimBrief test reads
    /// it.
    /// </summary>
    private readonly AirlineApiFixture _api;

    public FlightPlanTests(AirlineApiFixture api)
    {
        _api = api;
    }

    private static string WritePlan(string name, string text)
    {
        // The GUID in N format keeps files from different runs apart, and the name suffix keeps
        // the extension, such as .fms or .pln, at the end of the path handed to
        // LoadFlightPlanFromFile.
        var path = Path.Combine(Path.GetTempPath(), $"acars-plan-{Guid.NewGuid():N}-{name}");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Runs a load on a system whose culture writes decimals with a comma; plans keep their dots.
    /// </summary>
    private static T WithDecimalComma<T>(Func<T> load)
    {
        // The load's value leaves the culture callback through this captured local.
        T result = default;
        TestRoot.InCulture("de-DE", () => result = load());
        return result;
    }

    [Fact]
    public void XPlaneFmsFileGivesAirportsRouteAndCruiseLevel()
    {
        var path = WritePlan("route.fms", """
            I
            1100 Version
            CYCLE 2301
            ADEP KJFK
            ADES KBOS
            NUMENR 4
            1 KJFK ADEP 13.000000 40.639751 -73.778925
            11 MERIT DCT 17000.000000 41.381919 -73.137436
            3 PVD DCT 24000.000000 41.724050 -71.428978
            1 KBOS ADES 20.000000 42.362972 -71.006417
            """);

        // Both constructor arguments are null; the file load in this test runs without them.
        var plan = WithDecimalComma(() => new FlightService(null, null).LoadFlightPlanFromFile(path));

        Assert.Equal("KJFK", plan.DepartureAirportICAO);
        Assert.Equal("KBOS", plan.ArrivalAirportICAO);
        // The ADEP and ADES airport rows are not among the points; only the enroute fixes MERIT
        // and PVD are.
        Assert.Equal(new[] { "MERIT", "PVD" }, plan.Points.Select(p => p.Name));
        // The expected 24000 is PVD's altitude, above MERIT's 17000 and both airport rows.
        Assert.Equal(24000, plan.CruiseAlt);
        Assert.Equal("MERIT PVD", plan.Route);
        // Compared to two decimal places, so the distance over the four coordinates has to round
        // to 175.40.
        Assert.Equal(175.4, plan.Distance, 2);
        Assert.True(plan.LoadedFromFile);
    }

    [Fact]
    public void LegacyXPlaneFmsFileWithDecimalAltitudesIsRead()
    {
        // The older layout has no ADEP/ADES header and no via column: each row is type, ident,
        // altitude, latitude, longitude, and a type-0 row closes the list.
        var path = WritePlan("legacy.fms", """
            I
            3 version
            1
            3
            1 KJFK 13.000000 40.639751 -73.778925
            11 MERIT 12000.000000 41.381919 -73.137436
            1 KBOS 20.000000 42.362972 -71.006417
            0 ---- 0 0.000000 0.000000
            """);

        var plan = WithDecimalComma(() => new FlightService(null, null).LoadFlightPlanFromFile(path));

        Assert.Equal(("KJFK", "KBOS"), (plan.DepartureAirportICAO, plan.ArrivalAirportICAO));
        // These values show that the airport rows' coordinates parse correctly with their dots
        // while the culture is de-DE.
        Assert.Equal((40.639751, -71.006417), (plan.DepartureCoords.Latitude, plan.ArrivalCoords.Longitude));
        Assert.Equal("MERIT", plan.Route);
        Assert.Equal(12000, plan.CruiseAlt);
    }

    [Fact]
    public void PlnFileIsRefused()
    {
        var path = WritePlan("route.pln", "<?xml version=\"1.0\"?><SimBase.Document/>");

        // A .pln file gives null rather than an exception, even though its content is well-formed
        // XML.
        Assert.Null(new FlightService(null, null).LoadFlightPlanFromFile(path));
    }

    [Fact]
    public async Task SimBriefPlanOfTheFlightIsFetchedAndRead()
    {
        // The client is pointed at the fixture's server URL and its API key.
        var config = new AppConfig(false) { AirlineUrl = _api.Url, ApiKey = AirlineApiFixture.ApiKey };
        var client = new FlurlApiClient(new EventAggregator(), config);
        client.CreateClient("", AcarsLib.Enums.ApiVersion.Default);
        var flight = await client.GetFlight("f1");

        // T is the Task here: de-DE is in force while LoadFromSimbrief is called, and the await
        // runs after WithDecimalComma has returned.
        var plan = await WithDecimalComma(() => new FlightService(null, client).LoadFromSimbrief(flight.SimBrief));

        Assert.Equal("sb1", plan.SimbriefId);
        Assert.Equal(("KJFK", "KBOS"), (plan.DepartureAirportICAO, plan.ArrivalAirportICAO));
        Assert.Equal((40.639751, -71.006417), (plan.DepartureCoords.Latitude, plan.ArrivalCoords.Longitude));
        Assert.Equal(new[] { "MERIT", "ORW" }, plan.Points.Select(p => p.Name));
        Assert.Equal(24000, plan.CruiseAlt);
        Assert.Equal(150, plan.PassengersCount);
        Assert.Equal(2204.62, plan.CargoWeight, 2);
        // The alternate airport is read back as a named entry in FlightPlanFields rather than as a
        // property.
        Assert.Contains(plan.FlightPlanFields, f => f.Name == "Alternate" && f.Value == "KPVD");
    }
}
