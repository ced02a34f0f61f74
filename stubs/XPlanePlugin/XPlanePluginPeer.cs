// Stand-in for the X-Plane ACARS plugin (X-Plane is not here). It speaks the plugin's UDP protocol:
// "VERS" is answered with the plugin version; "GETD", 0, a count byte and length-prefixed dataref
// names with a FlatBuffers DataReply holding those datarefs (in the order asked) from the scenario;
// "PAUS" toggles sim/time/paused and gets no answer. The scenario is a JSON file
// {"frames": [{"sim/flightmodel/position/latitude": 51.47, ...}]}: a frame lists only what changes,
// each GETD takes the next frame and the last one stays. Integers go out as INT, other numbers as
// DOUBLE, true/false as INT 1/0, text as STRING and arrays as FLOAT_ARRAY; an unknown name as NONE.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Google.FlatBuffers;

namespace XPlanePlugin;

public sealed class XPlanePluginPeer : IDisposable
{
    // Acars.Messages.ValueType codes as the plugin writes them.
    private const sbyte None = 0, String = 1, Double = 2, FloatArray = 4, Int = 5;

    private readonly List<JsonElement> _frames;
    private readonly Dictionary<string, JsonElement> _current = new();
    private int _next;
    private UdpClient _socket;
    private Thread _loop;

    public XPlanePluginPeer(string scenarioPath, string version)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(scenarioPath));
        _frames = doc.RootElement.Clone().GetProperty("frames").EnumerateArray().ToList();
        Version = version;
    }

    public string Version { get; }
    public IPEndPoint EndPoint => (IPEndPoint)_socket.Client.LocalEndPoint;

    /// <summary>Requests answered so far, by command ("VERS", "GETD", "PAUS").</summary>
    public List<string> Commands { get; } = new();

    public void Start(string address, int port)
    {
        _socket = new UdpClient(new IPEndPoint(IPAddress.Parse(address), port));
        // Its own thread, so a busy thread pool never delays an answer past the client's timeout.
        _loop = new Thread(Serve) { IsBackground = true, Name = "X-Plane plugin stand-in" };
        _loop.Start();
    }

    private void Serve()
    {
        while (true)
        {
            try
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var reply = Answer(_socket.Receive(ref remote));
                if (reply != null)
                {
                    _socket.Send(reply, reply.Length, remote);
                }
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // A client that went away (port unreachable) does not stop the plugin.
                if (_socket.Client == null)
                {
                    return;
                }
            }
        }
    }

    private byte[] Answer(byte[] request)
    {
        if (request.Length < 4)
        {
            return null;
        }

        var command = Encoding.ASCII.GetString(request, 0, 4);
        lock (Commands)
        {
            Commands.Add(command);
        }

        switch (command)
        {
            case "VERS":
                return Encoding.ASCII.GetBytes(Version);
            case "PAUS":
                var paused = _current.TryGetValue("sim/time/paused", out var p) && p.ValueKind == JsonValueKind.True;
                _current["sim/time/paused"] = JsonDocument.Parse(paused ? "false" : "true").RootElement.Clone();
                return null;
            case "GETD":
                if (_next < _frames.Count)
                {
                    foreach (var entry in _frames[_next++].EnumerateObject())
                    {
                        _current[entry.Name] = entry.Value;
                    }
                }

                return DataReply(ReadNames(request));
            default:
                return null;
        }
    }

    private static List<string> ReadNames(byte[] request)
    {
        var names = new List<string>();
        var count = request[5];
        var pos = 6;
        for (var i = 0; i < count && pos < request.Length; i++)
        {
            int length = request[pos++];
            names.Add(Encoding.UTF8.GetString(request, pos, length));
            pos += length;
        }

        return names;
    }

    private byte[] DataReply(List<string> names)
    {
        var builder = new FlatBufferBuilder(1024);
        var tables = new int[names.Count];
        for (var i = 0; i < names.Count; i++)
        {
            tables[i] = Dataref(builder, names[i]);
        }

        builder.StartVector(4, tables.Length, 4);
        for (var i = tables.Length - 1; i >= 0; i--)
        {
            builder.AddOffset(tables[i]);
        }

        var datarefs = builder.EndVector();
        builder.StartTable(1);
        builder.AddOffset(0, datarefs.Value, 0);
        builder.Finish(builder.EndTable());
        return builder.SizedByteArray();
    }

    /// <summary>
    /// table Dataref { name; type; val_int; val_float; val_double; val_float_array; val_int_array; val_string }
    /// </summary>
    private int Dataref(FlatBufferBuilder builder, string name)
    {
        var nameOffset = builder.CreateString(name).Value;
        _current.TryGetValue(name, out var value);
        var type = None;
        int intValue = 0, arrayOffset = 0, stringOffset = 0;
        double doubleValue = 0;
        switch (value.ValueKind)
        {
            case JsonValueKind.True:
            case JsonValueKind.False:
                type = Int;
                intValue = value.ValueKind == JsonValueKind.True ? 1 : 0;
                break;
            case JsonValueKind.Number when value.TryGetInt32(out intValue) && !value.GetRawText().Contains('.'):
                type = Int;
                break;
            case JsonValueKind.Number:
                type = Double;
                doubleValue = value.GetDouble();
                break;
            case JsonValueKind.String:
                type = String;
                stringOffset = builder.CreateString(value.GetString()).Value;
                break;
            case JsonValueKind.Array:
                type = FloatArray;
                var items = value.EnumerateArray().Select(v => v.GetSingle()).ToArray();
                builder.StartVector(4, items.Length, 4);
                for (var i = items.Length - 1; i >= 0; i--)
                {
                    builder.AddFloat(items[i]);
                }

                arrayOffset = builder.EndVector().Value;
                break;
        }

        builder.StartTable(8);
        builder.AddOffset(0, nameOffset, 0);
        builder.AddSbyte(1, type, 0);
        builder.AddInt(2, intValue, 0);
        builder.AddDouble(4, doubleValue, 0);
        builder.AddOffset(5, arrayOffset, 0);
        builder.AddOffset(7, stringOffset, 0);
        return builder.EndTable();
    }

    public void Dispose()
    {
        _socket?.Dispose();
        _loop?.Join(1000);
    }
}
