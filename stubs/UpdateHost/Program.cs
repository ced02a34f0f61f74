// Stand-in for the update host: dotnet run --project stubs/UpdateHost -- --port 5090 [--root folder]
using UpdateHost;

var port = 5090;
var root = Path.Combine(AppContext.BaseDirectory, "host");
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--root") root = args[i + 1];
}

var app = UpdateHostServer.Build(root, $"http://127.0.0.1:{port}");
app.Run();
