// Stand-in for Microsoft.FlightSimulator.SimConnect (the MSFS SDK's managed SimConnect, not served
// here): the members the MSFS client calls. The simulator side is a scenario file (SimConnectFeed);
// ReceiveMessage raises the data events from it, packing each data definition's variables in the
// order the client added them and marshalling them into the struct registered for it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE
    {
        INVALID,
        INT32,
        INT64,
        FLOAT32,
        FLOAT64,
        STRING8,
        STRING32,
        STRING64,
        STRING128,
        STRING256
    }

    public enum SIMCONNECT_SIMOBJECT_TYPE
    {
        USER,
        ALL,
        AIRCRAFT
    }

    public enum SIMCONNECT_PERIOD
    {
        NEVER,
        ONCE,
        VISUAL_FRAME,
        SIM_FRAME,
        SECOND
    }

    [Flags]
    public enum SIMCONNECT_DATA_REQUEST_FLAG
    {
        DEFAULT = 0,
        CHANGED = 1,
        TAGGED = 2
    }

    [Flags]
    public enum SIMCONNECT_EVENT_FLAG
    {
        DEFAULT = 0,
        GROUPID_IS_PRIORITY = 16
    }

    public enum SIMCONNECT_EXCEPTION
    {
        NONE,
        ERROR,
        SIZE_MISMATCH,
        UNRECOGNIZED_ID
    }

    public class SIMCONNECT_RECV
    {
        public uint dwID;
    }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
        public string szApplicationName;
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
    }

    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
    {
        public uint uEventID;
        public uint dwData;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public uint dwDefineID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA
    {
    }

    /// <summary>
    /// The simulator side: a JSON file {"frames": [{"PLANE LATITUDE": 51.47, "TITLE": "...", ...}]}
    /// of simulation variables by name, in the units the client asks for (a frame lists only what
    /// changes), and the system events the frame raises ("events": ["Pause"]). Each ReceiveMessage
    /// takes the next frame; the last one stays, its events raised once. Without a loaded feed
    /// the file named by the SIMCONNECT_SCENARIO environment variable is used, and with neither the
    /// simulator counts as not running.
    /// </summary>
    public static class SimConnectFeed
    {
        private static List<JsonElement> _frames;
        private static int _next;

        internal static Dictionary<string, JsonElement> Current { get; } = new();

        internal static List<string> Events { get; } = new();

        public static bool Loaded => _frames != null;

        public static void Load(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            _frames = doc.RootElement.Clone().GetProperty("frames").EnumerateArray().ToList();
            _next = 0;
            Current.Clear();
        }

        public static void Unload() => _frames = null;

        internal static void NextFrame()
        {
            Events.Clear();
            if (_frames == null || _next >= _frames.Count)
            {
                return;
            }

            foreach (var entry in _frames[_next++].EnumerateObject())
            {
                if (entry.Name == "events")
                {
                    Events.AddRange(entry.Value.EnumerateArray().Select(e => e.GetString()));
                    continue;
                }

                Current[entry.Name] = entry.Value;
            }
        }
    }

    /// <summary>
    /// One client session; OnRecvQuit is declared for the client but the feed never quits.
    /// </summary>
    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvEventEventHandler OnRecvEvent;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvSimobjectDataBytypeEventHandler OnRecvSimobjectDataBytype;

        private readonly string _name;
        private readonly Dictionary<uint, List<(string Name, SIMCONNECT_DATATYPE Type)>> _definitions = new();
        private readonly Dictionary<uint, Type> _structs = new();
        private readonly List<(uint Request, uint Define)> _onceRequests = new();
        private readonly Dictionary<uint, (uint Define, bool ChangedOnly, byte[] Last)> _periodicRequests = new();
        private readonly Dictionary<string, uint> _systemEvents = new();
        private bool _opened;
        private bool _closed;

        /// <summary>
        /// Recorded client events (object, event, data), as the simulator received them.
        /// </summary>
        public List<(uint ObjectId, Enum Event, uint Data)> TransmittedEvents { get; } = new();

        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            var scenario = Environment.GetEnvironmentVariable("SIMCONNECT_SCENARIO");
            if (!SimConnectFeed.Loaded && !string.IsNullOrEmpty(scenario))
            {
                SimConnectFeed.Load(scenario);
            }

            if (!SimConnectFeed.Loaded)
            {
                throw new COMException("Error HRESULT E_FAIL has been returned from a call to a COM component.", unchecked((int)0x80004005));
            }

            _name = szName;
        }

        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType,
            float fEpsilon, uint DatumID)
        {
            CheckOpen();
            var id = Convert.ToUInt32(DefineID);
            if (!_definitions.TryGetValue(id, out var list))
            {
                _definitions[id] = list = new List<(string, SIMCONNECT_DATATYPE)>();
            }

            // UnitsName, fEpsilon and DatumID are dropped, so values come from the feed as
            // written. The simulator converts each value to the named units.
            list.Add((DatumName, DatumType));
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            CheckOpen();
            _structs[Convert.ToUInt32(dwID)] = typeof(T);
        }

        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        {
            // The radius and the object type are ignored, and the reply always carries the user
            // aircraft. The simulator sends one message for each matching object within the
            // radius.
            CheckOpen();
            _onceRequests.Add((Convert.ToUInt32(RequestID), Convert.ToUInt32(DefineID)));
        }

        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
            SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            CheckOpen();
            var request = Convert.ToUInt32(RequestID);
            if (Period == SIMCONNECT_PERIOD.NEVER)
            {
                _periodicRequests.Remove(request);
                return;
            }

            // Every period except NEVER is served on each ReceiveMessage here, ONCE and SECOND
            // included. The simulator sends ONCE a single time and SECOND once a second. origin,
            // interval and limit are ignored.
            _periodicRequests[request] = (Convert.ToUInt32(DefineID), Flags.HasFlag(SIMCONNECT_DATA_REQUEST_FLAG.CHANGED), null);
        }

        public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
        {
            CheckOpen();
            _systemEvents[SystemEventName] = Convert.ToUInt32(EventID);
        }

        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
            CheckOpen();
            TransmittedEvents.Add((ObjectID, EventID, dwData));
        }

        /// <summary>
        /// Takes the next frame of the feed and raises the open event (first call), the subscribed
        /// system events it names, the one-off requests (by type) and the per-frame requests (only
        /// on change when asked so).
        /// </summary>
        public void ReceiveMessage()
        {
            CheckOpen();
            SimConnectFeed.NextFrame();
            if (!_opened)
            {
                _opened = true;
                OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { szApplicationName = "SimConnect feed (" + _name + ")" });
            }

            foreach (var name in SimConnectFeed.Events.Where(_systemEvents.ContainsKey))
            {
                OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = _systemEvents[name] });
            }

            foreach (var (request, define) in _onceRequests.ToList())
            {
                _onceRequests.Remove((request, define));
                var bytes = Pack(define);
                if (bytes != null)
                {
                    OnRecvSimobjectDataBytype?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE
                    {
                        dwRequestID = request, dwDefineID = define, dwObjectID = SIMCONNECT_OBJECT_ID_USER,
                        dwData = new[] { Unpack(define, bytes) }
                    });
                }
            }

            foreach (var request in _periodicRequests.Keys.ToList())
            {
                var (define, changedOnly, last) = _periodicRequests[request];
                var bytes = Pack(define);
                // Change is judged on exact bytes, and the fEpsilon that the simulator applies for
                // CHANGED plays no part here.
                if (bytes == null || (changedOnly && last != null && last.SequenceEqual(bytes)))
                {
                    continue;
                }

                _periodicRequests[request] = (define, changedOnly, bytes);
                OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
                {
                    dwRequestID = request, dwDefineID = define, dwObjectID = SIMCONNECT_OBJECT_ID_USER,
                    dwData = new[] { Unpack(define, bytes) }
                });
            }
        }

        /// <summary>
        /// The definition's variables from the current frame, in definition order; a size that does
        /// not match the registered struct is reported as an exception, as the simulator does.
        /// </summary>
        private byte[] Pack(uint define)
        {
            if (!_definitions.TryGetValue(define, out var fields) || !_structs.TryGetValue(define, out var type))
            {
                OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = (uint)SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID });
                return null;
            }

            using var mem = new MemoryStream();
            foreach (var (name, dataType) in fields)
            {
                SimConnectFeed.Current.TryGetValue(name, out var value);
                mem.Write(dataType switch
                {
                    SIMCONNECT_DATATYPE.INT32 => BitConverter.GetBytes((int)Number(value)),
                    SIMCONNECT_DATATYPE.INT64 => BitConverter.GetBytes((long)Number(value)),
                    SIMCONNECT_DATATYPE.FLOAT32 => BitConverter.GetBytes((float)Number(value)),
                    SIMCONNECT_DATATYPE.FLOAT64 => BitConverter.GetBytes(Number(value)),
                    SIMCONNECT_DATATYPE.STRING256 => Text(value, 256),
                    SIMCONNECT_DATATYPE.STRING128 => Text(value, 128),
                    SIMCONNECT_DATATYPE.STRING64 => Text(value, 64),
                    SIMCONNECT_DATATYPE.STRING32 => Text(value, 32),
                    SIMCONNECT_DATATYPE.STRING8 => Text(value, 8),
                    _ => throw new COMException("Unsupported data type " + dataType)
                });
            }

            if (mem.Length != Marshal.SizeOf(type))
            {
                OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = (uint)SIMCONNECT_EXCEPTION.SIZE_MISMATCH });
                return null;
            }

            return mem.ToArray();
        }

        private object Unpack(uint define, byte[] bytes)
        {
            var ptr = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                return Marshal.PtrToStructure(ptr, _structs[define]);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        private static double Number(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.Number => value.GetDouble(),
            JsonValueKind.True => 1,
            _ => 0
        };

        private static byte[] Text(JsonElement value, int size)
        {
            var bytes = new byte[size];
            var text = value.ValueKind == JsonValueKind.String ? value.GetString() : "";
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, size - 1), bytes, 0);
            return bytes;
        }

        private void CheckOpen()
        {
            if (_closed)
            {
                throw new COMException("The SimConnect session is closed.", unchecked((int)0xC000014B));
            }
        }

        public void Dispose()
        {
            _closed = true;
        }
    }
}
