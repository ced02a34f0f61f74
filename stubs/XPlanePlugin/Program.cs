// Stand-in for the X-Plane ACARS plugin (X-Plane is not here): answers the client on UDP.
// dotnet run --project stubs/XPlanePlugin -- --scenario FILE [--address 127.0.0.1] [--port 49100] [--version 1.4.0]
using XPlanePlugin;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

using var peer = new XPlanePluginPeer(Arg("--scenario", "scenario.json"), Arg("--version", "1.4.0"));
peer.Start(Arg("--address", "127.0.0.1"), int.Parse(Arg("--port", "49100")));
Console.WriteLine($"X-Plane plugin stand-in on {peer.EndPoint}, version {peer.Version}; Ctrl+C stops it");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();
