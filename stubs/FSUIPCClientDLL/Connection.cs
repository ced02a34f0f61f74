// Stand-in for the FSUIPC client library's connection side (package FSUIPCClientDLL is not served
// here): FSUIPCConnection, Offset<T> and FSUIPCException over a simulated FSUIPC memory
// (FsuipcMemory) that a test or a run fills from a scenario file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace FSUIPC
{
    /// <summary>
    /// Keeps a 64 KB byte array as the simulator's memory, filled from a JSON scenario of frames.
    /// FSUIPCConnection.Open needs a loaded scenario, taken from FSUIPC_SCENARIO if none is loaded,
    /// and a matching simulator. Each Process call first writes the next frame into the memory. It
    /// then writes, for the named group, any value set with SetValue, and reads every offset's
    /// bytes back into its Value. Offsets join their group when constructed, in one dictionary
    /// guarded by a lock.
    /// </summary>
    public enum FlightSim
    {
        Any,
        FS98,
        FS2K,
        FS2K2,
        FS2K4,
        FSX,
        ESP,
        P3D,
        FSX64,
        P3D64,
        MSFS
    }

    public class FSUIPCException : Exception
    {
        public FSUIPCException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The simulated FSUIPC memory (64 KB of offsets). A scenario is a JSON file
    /// {"sim": "FSX", "frames": [{"0560:lat": 51.47, "3D00:string": "Boeing 737", ...}, ...]}: each
    /// key is a hex offset and a type (byte, short, ushort, int, uint, long, float, double, string,
    /// lat, lon in degrees). Every Process call first writes the next frame into the memory (a frame
    /// lists only what changes; the last frame stays). Without a loaded scenario the file named by
    /// the FSUIPC_SCENARIO environment variable is loaded on Open.
    /// </summary>
    public static class FsuipcMemory
    {
        private static readonly byte[] Memory = new byte[0x10000];
        private static List<JsonElement> _frames = new();
        private static int _next;

        public static FlightSim RunningSim { get; private set; }
        public static bool Loaded { get; private set; }

        public static void Load(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement.Clone();
            Array.Clear(Memory);
            RunningSim = Enum.Parse<FlightSim>(root.GetProperty("sim").GetString()!, true);
            _frames = root.GetProperty("frames").EnumerateArray().ToList();
            _next = 0;
            Loaded = true;
        }

        public static void Unload()
        {
            Loaded = false;
            _frames = new List<JsonElement>();
        }

        internal static void NextFrame()
        {
            if (_next >= _frames.Count)
            {
                return;
            }

            foreach (var entry in _frames[_next++].EnumerateObject())
            {
                var parts = entry.Name.Split(':');
                Write(Convert.ToInt32(parts[0], 16), parts[1], entry.Value);
            }
        }

        private static void Write(int address, string type, JsonElement value)
        {
            byte[] bytes = type.ToLowerInvariant() switch
            {
                "byte" => new[] { (byte)value.GetInt32() },
                "short" => BitConverter.GetBytes((short)value.GetInt32()),
                "ushort" => BitConverter.GetBytes((ushort)value.GetInt32()),
                "int" => BitConverter.GetBytes(value.GetInt32()),
                "uint" => BitConverter.GetBytes(value.GetUInt32()),
                "long" => BitConverter.GetBytes(value.GetInt64()),
                "float" => BitConverter.GetBytes(value.GetSingle()),
                "double" => BitConverter.GetBytes(value.GetDouble()),
                "string" => Encoding.ASCII.GetBytes(value.GetString() + "\0"),
                "lat" => BitConverter.GetBytes((long)(value.GetDouble() * 10001750.0 * 65536.0 * 65536.0 / 90.0)),
                "lon" => BitConverter.GetBytes((long)(value.GetDouble() * 65536.0 * 65536.0 * 65536.0 * 65536.0 / 360.0)),
                _ => throw new ArgumentException("Unknown offset type " + type)
            };
            WriteBytes(address, bytes);
        }

        internal static void WriteBytes(int address, byte[] bytes) => bytes.CopyTo(Memory, address);

        internal static byte[] Read(int address, int length) => Memory.Skip(address).Take(length).ToArray();
    }

    public static class FSUIPCConnection
    {
        private static readonly Dictionary<string, List<Offset>> Groups = new();

        /// <summary>
        /// Setting this has no effect in this stub, where groups are shared by all threads, unlike
        /// the FSUIPC library, which keeps each thread's groups apart when it is true.
        /// </summary>
        public static bool GroupsIsolatedToThread { get; set; } = true;

        public static bool IsOpen { get; private set; }

        public static void Open() => Open(FlightSim.Any);

        /// <summary>
        /// Opens when a simulator is running in the memory and it is the one asked for (Any takes
        /// whichever runs).
        /// </summary>
        public static void Open(FlightSim requestedSim)
        {
            var scenario = Environment.GetEnvironmentVariable("FSUIPC_SCENARIO");
            if (!FsuipcMemory.Loaded && !string.IsNullOrEmpty(scenario))
            {
                FsuipcMemory.Load(scenario);
            }

            if (!FsuipcMemory.Loaded)
            {
                throw new FSUIPCException("FSUIPC Error #2: FSUIPC_ERR_NOFS. Cannot find FSUIPC or WideFS.");
            }

            if (requestedSim != FlightSim.Any && requestedSim != FsuipcMemory.RunningSim)
            {
                throw new FSUIPCException("FSUIPC Error #9: FSUIPC_ERR_NOTOPEN. The requested simulator is not running.");
            }

            IsOpen = true;
        }

        public static void Close()
        {
            IsOpen = false;
        }

        internal static void Register(Offset offset)
        {
            lock (Groups)
            {
                if (!Groups.TryGetValue(offset.Group, out var list))
                {
                    Groups[offset.Group] = list = new List<Offset>();
                }

                list.Add(offset);
            }
        }

        public static void DeleteGroup(string groupName)
        {
            lock (Groups)
            {
                Groups.Remove(groupName);
            }
        }

        /// <summary>
        /// Writes the group's pending values, then reads every offset of the group from the memory.
        /// </summary>
        public static void Process(string groupName)
        {
            if (!IsOpen)
            {
                throw new FSUIPCException("FSUIPC Error #8: FSUIPC_ERR_NOTOPEN. The connection to FSUIPC is not open.");
            }

            lock (Groups)
            {
                // Each call advances the scenario by one frame, whichever group is named and even
                // when that group does not exist, so a test that processes two groups per tick
                // uses two frames. The FSUIPC library instead reads the running simulator.
                FsuipcMemory.NextFrame();
                if (!Groups.TryGetValue(groupName, out var list))
                {
                    throw new FSUIPCException($"FSUIPC Error #99: The group '{groupName}' does not exist.");
                }

                foreach (var offset in list)
                {
                    offset.Sync();
                }
            }
        }

        /// <summary>
        /// Controls the memory stand-in knows: 65794 (PARKING_BRAKES) toggles the brake offset 0x0BC8.
        /// </summary>
        public static void SendControlToFS(int control, int parameterValue)
        {
            if (!IsOpen)
            {
                throw new FSUIPCException("FSUIPC Error #8: FSUIPC_ERR_NOTOPEN. The connection to FSUIPC is not open.");
            }

            // Only control 65794 has an effect in this stub, and parameterValue is ignored. The
            // FSUIPC library passes any control and its parameter on to the simulator.
            if (control == 65794)
            {
                var brake = BitConverter.ToInt16(FsuipcMemory.Read(0x0BC8, 2));
                FsuipcMemory.WriteBytes(0x0BC8, BitConverter.GetBytes((short)(brake == 0 ? 0x7FFF : 0)));
            }
        }
    }

    public abstract class Offset
    {
        protected Offset(string group, int address, int length)
        {
            Group = group;
            Address = address;
            Length = length;
            FSUIPCConnection.Register(this);
        }

        public string Group { get; }
        public int Address { get; }
        public int Length { get; }

        internal abstract void Sync();

        public override string ToString() => $"{Group}:0x{Address:X4}";
    }

    /// <summary>
    /// One offset of a group; Value holds what the last Process read, SetValue writes on the next.
    /// </summary>
    public class Offset<T> : Offset
    {
        private bool _pendingWrite;

        public Offset(string group, int address) : this(group, address, DefaultLength())
        {
        }

        public Offset(string group, int address, int length) : base(group, address, length)
        {
        }

        public T Value { get; private set; }

        public void SetValue(T value)
        {
            Value = value;
            _pendingWrite = true;
        }

        internal override void Sync()
        {
            if (_pendingWrite)
            {
                FsuipcMemory.WriteBytes(Address, Encode(Value).Take(Length).ToArray());
                _pendingWrite = false;
            }

            Value = (T)Decode(FsuipcMemory.Read(Address, Length));
        }

        private static int DefaultLength()
        {
            var t = typeof(T);
            if (t == typeof(byte) || t == typeof(sbyte) || t == typeof(bool)) return 1;
            if (t == typeof(short) || t == typeof(ushort)) return 2;
            if (t == typeof(int) || t == typeof(uint) || t == typeof(float)) return 4;
            return 8;
        }

        private object Decode(byte[] b)
        {
            var t = typeof(T);
            if (t == typeof(byte)) return b[0];
            if (t == typeof(sbyte)) return (sbyte)b[0];
            if (t == typeof(bool)) return b[0] != 0;
            if (t == typeof(short)) return BitConverter.ToInt16(b);
            if (t == typeof(ushort)) return BitConverter.ToUInt16(b);
            if (t == typeof(int)) return BitConverter.ToInt32(b);
            if (t == typeof(uint)) return BitConverter.ToUInt32(b);
            if (t == typeof(long)) return BitConverter.ToInt64(b);
            if (t == typeof(ulong)) return BitConverter.ToUInt64(b);
            if (t == typeof(float)) return BitConverter.ToSingle(b);
            if (t == typeof(double)) return BitConverter.ToDouble(b);
            if (t == typeof(string)) return Encoding.ASCII.GetString(b).Split('\0')[0];
            if (t == typeof(byte[])) return b;
            if (t == typeof(FsLatitude)) return new FsLatitude(BitConverter.ToInt64(b), false);
            if (t == typeof(FsLongitude)) return new FsLongitude(BitConverter.ToInt64(b), false);
            throw new FSUIPCException("Offset type not supported: " + t.Name);
        }

        private static byte[] Encode(T value) => value switch
        {
            byte v => new[] { v },
            bool v => new[] { (byte)(v ? 1 : 0) },
            short v => BitConverter.GetBytes(v),
            ushort v => BitConverter.GetBytes(v),
            int v => BitConverter.GetBytes(v),
            uint v => BitConverter.GetBytes(v),
            long v => BitConverter.GetBytes(v),
            float v => BitConverter.GetBytes(v),
            double v => BitConverter.GetBytes(v),
            string v => Encoding.ASCII.GetBytes(v + "\0"),
            byte[] v => v,
            _ => throw new FSUIPCException("Offset type not supported: " + typeof(T).Name)
        };
    }
}
