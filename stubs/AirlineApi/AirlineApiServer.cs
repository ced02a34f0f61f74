// Stand-in for the airline's web API (the airline's server is not here). It answers the paths the
// program's API client calls, under /api, from the data file it is started with, and keeps the
// PIREPs it is sent in memory. Every request needs the data file's API key in x-api-key.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AirlineApi;

public static class AirlineApiServer
{
    private const int PageSize = 2;

    // PIREP states as the server numbers them.
    private const int InProgress = 0;
    private const int Filed = 1;
    private const int Cancelled = 3;

    public static WebApplication Build(string dataFile, string url)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        var pireps = new Dictionary<string, JsonObject>();
        var nextPirepId = 1;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers["x-api-key"] != (string)data["api_key"])
            {
                await Error(401, "Invalid API key").ExecuteAsync(context);
                return;
            }

            await next();
        });

        var api = app.MapGroup("/api");

        api.MapGet("/vmsacars/config", () => Json(data["config"]));
        api.MapGet("/user", () => Data(data["user"]));
        api.MapGet("/airlines", (HttpRequest req) => Page(req, Items(data, "airlines")));
        api.MapGet("/news", (int? limit) => Data(new JsonArray(Items(data, "news").Take(limit ?? int.MaxValue).Select(n => n.DeepClone()).ToArray())));
        api.MapGet("/flights/search", (HttpRequest req, string dep_icao, string arr_icao) =>
            Page(req, Items(data, "flights").Where(f =>
                (dep_icao == null || string.Equals((string)f["dpt_airport_id"], dep_icao, StringComparison.OrdinalIgnoreCase)) &&
                (arr_icao == null || string.Equals((string)f["arr_airport_id"], arr_icao, StringComparison.OrdinalIgnoreCase)))));
        api.MapGet("/flights/{id}", (HttpRequest req, string id) =>
            Items(data, "flights").FirstOrDefault(f => (string)f["id"] == id) is { } flight
                ? Data(WithBriefingUrl(req, flight))
                : Error(404, $"Flight {id} not found"));
        api.MapGet("/flights/{id}/briefing", (string id) =>
            Items(data, "flights").FirstOrDefault(f => (string)f["id"] == id)?["simbrief"]?["ofp"] is { } ofp
                ? Results.Text((string)ofp, "application/xml")
                : Error(404, $"No briefing for flight {id}"));
        api.MapGet("/user/bids", (HttpRequest req) => Page(req, Items(data, "bids").Select(b => Bid(data, b))));
        api.MapGet("/bids/{id}", (int id) =>
            Items(data, "bids").FirstOrDefault(b => (int)b["id"] == id) is { } bid
                ? Data(Bid(data, bid))
                : Error(404, $"Bid {id} not found"));
        api.MapGet("/acars", () =>
        {
            lock (pireps)
            {
                return Data(new JsonArray(pireps.Values.Where(p => (int)p["state"] == InProgress)
                    .Select(p => RemotePirep(data, p)).ToArray()));
            }
        });

        api.MapPost("/pireps/prefile", async (HttpRequest req) =>
        {
            var pirep = await Body(req);
            lock (pireps)
            {
                var id = $"{nextPirepId++}";
                pirep["id"] = id;
                pirep["state"] = InProgress;
                pirep["fields"] = new JsonObject();
                pirep["logs"] = new JsonArray();
                pirep["positions"] = new JsonArray();
                pirep["route_points"] = new JsonArray();
                pireps[id] = pirep;
                return Data(RemotePirep(data, pirep));
            }
        });
        api.MapGet("/pireps/{id}", (string id) => WithPirep(pireps, id, p => Data(RemotePirep(data, p))));
        api.MapPost("/pireps/{id}/update", async (string id, HttpRequest req) =>
        {
            var body = await Body(req);
            return WithPirep(pireps, id, p => Data(RemotePirep(data, Merge(p, body))));
        });
        api.MapPost("/pireps/{id}/file", async (string id, HttpRequest req) =>
        {
            var body = await Body(req);
            return WithPirep(pireps, id, p =>
            {
                Merge(p, body)["state"] = Filed;
                return Data(RemotePirep(data, p));
            });
        });
        api.MapPost("/pireps/{id}/fields", async (string id, HttpRequest req) =>
        {
            var body = await Body(req);
            return WithPirep(pireps, id, p => Data(Merge(p["fields"]!.AsObject(), body["fields"]!.AsObject())));
        });
        api.MapPost("/pireps/{id}/acars/logs", async (string id, HttpRequest req) =>
        {
            var body = await Body(req);
            return WithPirep(pireps, id, p => Append(p["logs"]!.AsArray(), body["logs"]!.AsArray()));
        });
        api.MapPost("/pireps/{id}/acars/positions", async (string id, HttpRequest req) =>
        {
            var body = await Body(req);
            return WithPirep(pireps, id, p => Append(p["positions"]!.AsArray(), body["positions"]!.AsArray()));
        });
        api.MapPost("/pireps/{id}/route", async (string id, HttpRequest req) =>
        {
            var body = await Body(req);
            return WithPirep(pireps, id, p =>
            {
                p["route_points"] = body["route"]!.DeepClone();
                return Message("Route stored", p["route_points"]!.AsArray().Count);
            });
        });
        api.MapDelete("/pireps/{id}/cancel", (string id) => WithPirep(pireps, id, p =>
        {
            p["state"] = Cancelled;
            return Message("PIREP cancelled", 0);
        }));

        return app;
    }

    private static IEnumerable<JsonNode> Items(JsonObject data, string name) => data[name]!.AsArray().Select(n => n!);

    private static async Task<JsonObject> Body(HttpRequest req) =>
        (await JsonNode.ParseAsync(req.Body))!.AsObject();

    private static IResult Json(JsonNode node) =>
        Results.Text(node?.ToJsonString() ?? "null", "application/json");

    private static IResult Data(JsonNode node) => Json(new JsonObject { ["data"] = node?.DeepClone() });

    private static IResult Message(string message, int count) =>
        Json(new JsonObject { ["message"] = message, ["count"] = count });

    private static IResult Error(int status, string details) => Results.Text(new JsonObject
    {
        ["status"] = status,
        ["title"] = status == 401 ? "Unauthorized" : "Not Found",
        ["details"] = details
    }.ToJsonString(), "application/json", statusCode: status);

    /// <summary>
    /// One page of the items, with the links and paging numbers of the API's envelope; "next"
    /// is the absolute URL of the next page, null on the last.
    /// </summary>
    private static IResult Page(HttpRequest req, IEnumerable<JsonNode> items)
    {
        var all = items.ToList();
        var page = int.TryParse(req.Query["page"], out var p) && p > 0 ? p : 1;
        var lastPage = Math.Max(1, (all.Count + PageSize - 1) / PageSize);

        string Link(int n)
        {
            var query = req.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
            query["page"] = $"{n}";
            return $"{req.Scheme}://{req.Host}{req.PathBase}{req.Path}?" +
                   string.Join("&", query.Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value)}"));
        }

        return Json(new JsonObject
        {
            ["data"] = new JsonArray(all.Skip((page - 1) * PageSize).Take(PageSize).Select(i => i.DeepClone()).ToArray()),
            ["links"] = new JsonObject
            {
                ["first"] = Link(1),
                ["last"] = Link(lastPage),
                ["prev"] = page > 1 ? Link(page - 1) : null,
                ["next"] = page < lastPage ? Link(page + 1) : null
            },
            ["meta"] = new JsonObject { ["current_page"] = page, ["last_page"] = lastPage, ["total"] = all.Count }
        });
    }

    /// <summary>
    /// The flight as sent: its SimBrief OFP is replaced by the URL that serves it.
    /// </summary>
    private static JsonNode WithBriefingUrl(HttpRequest req, JsonNode flight)
    {
        var copy = flight.DeepClone();
        if (copy["simbrief"] is JsonObject simbrief && simbrief.Remove("ofp"))
        {
            simbrief["url"] = $"{req.Scheme}://{req.Host}/api/flights/{flight["id"]}/briefing";
        }

        return copy;
    }

    private static JsonNode Bid(JsonObject data, JsonNode bid) => new JsonObject
    {
        ["id"] = (int)bid["id"],
        ["flight"] = Items(data, "flights").First(f => (string)f["id"] == (string)bid["flight_id"]).DeepClone()
    };

    private static IResult WithPirep(Dictionary<string, JsonObject> pireps, string id, Func<JsonObject, IResult> action)
    {
        lock (pireps)
        {
            return pireps.TryGetValue(id, out var pirep) ? action(pirep) : Error(404, $"PIREP {id} not found");
        }
    }

    private static JsonObject Merge(JsonObject target, JsonObject values)
    {
        foreach (var (key, value) in values)
        {
            target[key] = value?.DeepClone();
        }

        return target;
    }

    private static IResult Append(JsonArray target, JsonArray items)
    {
        foreach (var item in items)
        {
            target.Add(item?.DeepClone());
        }

        return Message($"{items.Count} added", target.Count);
    }

    /// <summary>
    /// The PIREP as the API shows it: what it was sent, with its airline, aircraft and pilot as
    /// objects, the distance as an object, and the last position sent.
    /// </summary>
    private static JsonObject RemotePirep(JsonObject data, JsonObject pirep)
    {
        var result = pirep.DeepClone().AsObject();
        result["distance"] = new JsonObject { ["nmi"] = pirep["distance"]?.DeepClone() };
        result["airline"] = Items(data, "airlines")
            .FirstOrDefault(a => (int)a["id"] == ((int?)pirep["airline_id"] ?? 0))?.DeepClone();
        result["aircraft"] = data["user"]!["rank"]!["subfleets"]!.AsArray()
            .SelectMany(s => s!["aircraft"]!.AsArray())
            .FirstOrDefault(a => (int)a!["id"] == ((int?)pirep["aircraft_id"] ?? 0))?.DeepClone();
        result["position"] = pirep["positions"]!.AsArray().LastOrDefault()?.DeepClone();
        result["user"] = data["user"]!.DeepClone();
        return result;
    }
}
