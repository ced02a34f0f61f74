// Stand-in for the airline's web API: dotnet run --project stubs/AirlineApi -- --port 5080 [--data file]
using AirlineApi;

var port = 5080;
var data = Path.Combine(AppContext.BaseDirectory, "data.json");
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--data") data = args[i + 1];
}

var app = AirlineApiServer.Build(data, $"http://127.0.0.1:{port}");
app.Run();
