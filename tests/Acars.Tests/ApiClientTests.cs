/*
 * Drives the Flurl API client against the airline API server that AirlineApiFixture starts
 * in-process, one server shared by all of this class's tests. Each test builds its own client with
 * the server's URL and a key. Read tests check the server's seeded data. The PIREP tests prefile,
 * update, send fields, logs, positions and a route, then file or cancel. They check the results
 * both through the client and through a plain HttpClient that reads the stored record. Error tests
 * check that server refusals surface as RequestError or PrefileError with the server's message.
 */
using System.Text.Json.Nodes;
using Acars.Models;
using Acars.Models.Dto;
using Acars.SimClient;
using AcarsLib.Enums;
using AcarsLib.Errors;
using AcarsLib.SimObjects;
using Prism.Events;
using Xunit;
using FlurlApiClient = Acars.ApiClient.Flurl.ApiClient;

namespace Acars.Tests;

public class ApiClientTests : IClassFixture<AirlineApiFixture>
{
    private readonly AirlineApiFixture _api;

    public ApiClientTests(AirlineApiFixture api)
    {
        _api = api;
    }

    /// <summary>
    /// CreateClient must run before any request. The apiKey parameter lets the error test send a
    /// wrong key.
    /// </summary>
    private FlurlApiClient Client(string apiKey = AirlineApiFixture.ApiKey)
    {
        var config = new AppConfig(false) { AirlineUrl = _api.Url, ApiKey = apiKey };
        var client = new FlurlApiClient(new EventAggregator(), config);
        client.CreateClient("", ApiVersion.Default);
        return client;
    }

    /// <summary>
    /// Each call returns a new PIREP with no remote id, so every prefile makes a new record on the
    /// shared server. Aircraft 100 comes back later from GetPirep.
    /// </summary>
    private static Pirep NewPirep() => new()
    {
        Airline = new Airline { RemoteId = 1 },
        Aircraft = new Aircraft { RemoteId = 100 },
        FlightNumber = "100",
        FlightType = "J",
        FsDepartureAirport = new FsAirport { ICAO = "KJFK" },
        FsArrivalAirport = new FsAirport { ICAO = "KBOS" },
        Route = "MERIT ORW",
        FlightLevel = 240
    };

    /// <summary>
    /// The PIREP as the server stored it, read past the client.
    /// </summary>
    private async Task<JsonNode> StoredPirep(string id)
    {
        // The raw request sends the same x-api-key header as the client; the server wraps the
        // record in "data".
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("x-api-key", AirlineApiFixture.ApiKey);
        return JsonNode.Parse(await http.GetStringAsync($"{_api.Url}/api/pireps/{id}"))["data"];
    }

    [Fact]
    public async Task ReadsConfigUserAirlinesAndNews()
    {
        var client = Client();
        // IsLoaded is already true after CreateClient, before any request is made.
        Assert.True(client.IsLoaded());

        var config = await client.Config();
        Assert.Equal(2, config.Fields.Count);
        Assert.Equal("LIGHTS_BEACON", Assert.Single(config.Rules).RemoteId);

        var user = await client.User();
        Assert.Equal("VAA0007", user.Ident);
        Assert.Equal(3, user.Aircraft.Count);

        var airlines = await client.Airlines();
        Assert.Equal(new[] { "Virtual Atlantic", "Virtual Britannia", "Virtual Pacific" }, airlines.Select(a => a.Name));

        Assert.Equal("New routes to London", Assert.Single(await client.News()).Subject);
    }

    [Fact]
    public async Task SearchesFlightsAndBids()
    {
        var client = Client();

        var page1 = await client.Flights(new FlightQueryDto { DepartureIcao = "KJFK", Page = 1 });
        // Three flights leave KJFK and the server pages them two at a time, so page 1 holds f1 and
        // f3 and reports a next page, and page 2 holds only f5.
        Assert.Equal(new[] { "f1", "f3" }, page1.Data.Select(f => f.RemoteId));
        Assert.True(page1.MetaDto.HasNextPage);
        var page2 = await client.Flights(new FlightQueryDto { DepartureIcao = "KJFK", Page = 2 });
        Assert.Equal("f5", Assert.Single(page2.Data).RemoteId);
        Assert.False(page2.MetaDto.HasNextPage);

        // The lower-case "kjfk" still matches, so arrival ICAO matching ignores case.
        var toJfk = await client.Flights(new FlightQueryDto { ArrivalIcao = "kjfk", Page = 1 });
        Assert.Equal(new[] { "f2", "f4" }, toJfk.Data.Select(f => f.RemoteId));

        var bids = await client.Flights(new FlightQueryDto { GetBids = true, Page = 1 });
        Assert.Equal(new[] { "f1", "f4" }, bids.Data.Select(f => f.RemoteId));

        var flight = await client.GetFlight("f1");
        Assert.Equal("N738VA", Assert.Single(flight.Aircraft).Registration);
        Assert.Equal("Boeing 737-800", flight.Aircraft[0].SubfleetName);
        Assert.Equal("VBR300", (await client.GetBid("2")).Flight.Ident);
        // An unknown flight gives null, unlike GetPirep with an unknown id, which throws.
        Assert.Null(await client.GetFlight("missing"));
    }

    [Fact]
    public async Task FliesAPirepThroughTheServer()
    {
        var client = Client();
        var pirep = NewPirep();

        // Prefile stores the server's id in RemoteId, which every later call uses.
        Assert.True(await client.PirepPrefile(pirep));
        Assert.False(pirep.IsOffline);
        Assert.Contains(await client.GetRemoteFlights(), p => p.Id == pirep.RemoteId);

        pirep.Notes = "Smooth flight";
        await client.PirepUpdate(pirep);

        pirep.SetField("Fuel Type", "Jet A");
        await client.PirepFields(pirep);
        // Each send marks the items the server accepted as Exported.
        Assert.True(Assert.Single(pirep.PirepFields).Exported);

        pirep.Logs.Add(new Models.Acars { Log = "Pushback", AcarsData = new AcarsDataRequest() });
        await client.SendAcarsLogs(pirep);
        Assert.True(pirep.Logs[0].Exported);

        pirep.Acars.Add(new Models.Acars
        {
            Phase = "ENR",
            AcarsData = new AcarsDataRequest { Latitude = 41.2, Longitude = -72.5, Heading = 60 }
        });
        await client.SendAcarsPositions(pirep);
        Assert.True(pirep.Acars[0].Exported);

        pirep.FlightPlan = new FlightPlan();
        pirep.FlightPlan.AddPoint(new RoutePoint(40.64, -73.78) { Name = "KJFK" });
        pirep.FlightPlan.AddPoint(new RoutePoint(42.36, -71.01) { Name = "KBOS" });
        await client.PirepFlightPlan(pirep);

        var stored = await StoredPirep(pirep.RemoteId);
        Assert.Equal("Smooth flight", (string)stored["notes"]);
        Assert.Equal("Jet A", (string)stored["fields"]["Fuel Type"]);
        Assert.Equal("Pushback", (string)stored["logs"][0]["log"]);
        // Both route points were stored.
        Assert.Equal(2, stored["route_points"].AsArray().Count);

        var inFlight = await client.GetPirep(pirep.RemoteId);
        Assert.Equal(PirepStatus.InProgress, inFlight.PirepStatus);
        Assert.Equal(41.2, inFlight.Position.Latitude);
        Assert.Equal(100, inFlight.Aircraft.RemoteId);

        // Filing moves the PIREP from InProgress to Pending and takes it off the list of remote
        // flights.
        Assert.True(await client.PirepFile(pirep));
        Assert.Equal(PirepStatus.Pending, (await client.GetPirep(pirep.RemoteId)).PirepStatus);
        Assert.DoesNotContain(await client.GetRemoteFlights(), p => p.Id == pirep.RemoteId);
    }

    [Fact]
    public async Task CancelsAPrefiledPirep()
    {
        var client = Client();
        var pirep = NewPirep();
        await client.PirepPrefile(pirep);

        await client.PirepCancel(pirep);

        var cancelled = await client.GetPirep(pirep.RemoteId);
        // After a cancel, the PIREP is neither in progress nor pending.
        Assert.NotEqual(PirepStatus.InProgress, cancelled.PirepStatus);
        Assert.NotEqual(PirepStatus.Pending, cancelled.PirepStatus);
    }

    [Fact]
    public async Task ReportsTheServersErrors()
    {
        var wrongKey = Client("wrong-key");
        // Config throws with the server's status and message, while User returns null for the same
        // refusal, and prefile raises its own PrefileError.
        var refused = await Assert.ThrowsAsync<RequestError>(() => wrongKey.Config());
        Assert.Equal(401, refused.StatusCode);
        Assert.Equal("Invalid API key", refused.Message);
        Assert.Null(await wrongKey.User());
        await Assert.ThrowsAsync<PrefileError>(() => wrongKey.PirepPrefile(NewPirep()));

        // The server reports id 404 as not found.
        var missing = await Assert.ThrowsAsync<RequestError>(() => Client().GetPirep("404"));
        Assert.Equal("PIREP 404 not found", missing.Message);
    }
}
