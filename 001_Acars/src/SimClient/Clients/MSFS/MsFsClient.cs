/*
 * Connects to Microsoft Flight Simulator through SimConnect, and through the FSUIPC variable
 * services for local aircraft variables, then keeps one rolling flight-data sample that callers
 * read through HandleDataTimer. CreateStartRequest asks once for a startup snapshot, which is
 * turned into an AcarsStartRequest and published as an event. RegisterDataStreams and Start then
 * register the flight-data layout and request it every sim frame. Each reply is mapped into the
 * shared _latestData under _lock and _dataUpdateLock. Light states come from the sim unless the
 * aircraft defines an LVar for that light, in which case the LVar callback writes them instead.
 * Quit, exception and COM failures tear the session down and publish Disconnected.
 */
using System;
using System.Runtime.InteropServices;
using Acars.Events;
using Acars.SimClient.Features;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.Utils;
using Force.DeepCloner;
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using NLog;
using Prism.Events;
using IEventAggregator = Prism.Events.IEventAggregator;

namespace Acars.SimClient.Clients.MSFS;

public class MsFsClient : AbstractSimClient
{
    /// <summary>
    /// NLog logger named after this class, shared by all instances.
    /// </summary>
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Static, so every instance shares it. It serialises the SimConnect callbacks with
    /// HandleDataTimer, so a sample is never cloned while a reply is still being mapped into it.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Guards writes to _latestData. Both the SimConnect mapping and the LVar callback take it.
    /// </summary>
    private readonly object _dataUpdateLock = new();

    /// <summary>
    /// Lets only one LVar change pass copy values into the feature list at a time.
    /// </summary>
    private readonly object _lvarUpdateLock = new();

    /// <summary>
    /// Object type used by the "by type" requests. With a radius of 0 these return only the user
    /// aircraft.
    /// </summary>
    private readonly SIMCONNECT_SIMOBJECT_TYPE _simConnectUserType = SIMCONNECT_SIMOBJECT_TYPE.USER;

    /// <summary>
    /// Static because the MSFSVariableServices events are static. The flag keeps handlers from
    /// being attached again when Connect runs more than once, and Stop clears it.
    /// </summary>
    private static bool callbackAdded;
    /// <summary>
    /// The one sample that all callbacks update in place. HandleDataTimer hands out deep copies of
    /// it, never the object itself.
    /// </summary>
    private AcarsDataRequest _latestData = new();

    /// <summary>
    /// Null means no session. Connect, ReceiveSimConnectMessage, AddDefinition and most handlers
    /// test it before they use it.
    /// </summary>
    private SimConnect _simconnect;

    /// <summary>
    /// User-range window message ID. SimConnect posts it to the given window handle when messages
    /// are waiting to be read.
    /// </summary>
    private const int WM_USER_SIMCONNECT = 0x0402;

    /// <summary>
    /// Not read or written in the code shown here.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Set after the first failed connect is logged, and cleared on success. Repeated retries
    /// therefore log the error only once, yet each retry still throws.
    /// </summary>
    private bool _showedDisconnectedLog;
    /// <summary>
    /// Holds the last start request built by MapSimConnectStartRequest.
    /// </summary>
    private AcarsStartRequest _startRequest;

    public MsFsClient(IEventAggregator events) : base(events)
    {
    }

    /// <summary>
    /// Returns at once if a session already exists, so repeated calls are cheap. The address and
    /// retry arguments are ignored.
    /// </summary>
    public override bool Connect(string address = "", bool enableRetry = false)
    {
        if (_simconnect != null)
        {
            return true;
        }

        try
        {
            // The name is what SimConnect reports for this client. m_hWnd and WM_USER_SIMCONNECT
            // decide where the "message waiting" notification is posted.
            _simconnect = new SimConnect("vmsacars", m_hWnd, WM_USER_SIMCONNECT, null, 0);
            _showedDisconnectedLog = false;
        }
        catch (COMException ex)
        {
            if (!_showedDisconnectedLog)
            {
                Log.Error($"MSFS Connection Error: {ex.Message}");
                _showedDisconnectedLog = true;
            }

            // The COM error is wrapped in SimClientError, so callers see a single error type.
            // Handlers and the Connected event are skipped on this path.
            throw new SimClientError($"Could not connect to MSFS: {ex.Message}");
        }

        // Handlers must be attached before any message is pumped, or replies to the requests made
        // later would arrive with nothing listening.
        _simconnect.OnRecvOpen += SimConnect_OnRecvOpen;
        _simconnect.OnRecvQuit += SimConnect_OnRecvQuit;
        _simconnect.OnRecvException += SimConnect_OnRecvException;
        _simconnect.OnRecvEvent += OnSimconnectOnRecvEvent;
        _simconnect.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;
        _simconnect.OnRecvSimobjectDataBytype += SimConnect_OnRecvSimobjectDataBytype;

        // A failure here is only logged. The SimConnect session stays up, so flight data still
        // flows without LVar overrides.
        try
        {
            // Buffered logging, so entries reach VS_OnLogEntryReceived as trace lines.
            MSFSVariableServices.LogLevel = LOGLEVEL.LOG_LEVEL_BUFFER;
            if (!callbackAdded)
            {
                MSFSVariableServices.OnValuesChanged += VS_OnValuesChanged;
                MSFSVariableServices.OnLogEntryReceived += VS_OnLogEntryReceived;
                callbackAdded = true;
            }
            MSFSVariableServices.Init();
            MSFSVariableServices.Start();
        }
        catch (Exception ex)
        {
            Log.Error($"Error initializing WASM module ${ex.Message}");
        }

        // The publisher is fetched here, which is why every path that publishes Disconnected
        // relies on Connect having run first.
        connectionStatePublisher = Events.GetEvent<InternalClientStateChange>();

        connectionStatePublisher.Publish(ConnectedState.Connected);

        return true;
    }

    private void VS_OnLogEntryReceived(object sender, LogEventArgs e)
    {
        // Forwards variable-service log lines at trace level only.
        Log.Trace("LVar Log: " + e.LogEntry);
    }

    /// <summary>
    /// Connect must come first: RegisterAndStartCollection uses _simconnect without a null check.
    /// It also expects RegisterDataStreams to have defined the FlightData layout already.
    /// </summary>
    public override void Start()
    {
        Connect();
        RegisterAndStartCollection();
    }

    public override void Stop()
    {
        // Variable services are stopped and their static handlers detached before the SimConnect
        // session is disposed. A later Connect then reattaches the handlers once.
        if (MSFSVariableServices.IsRunning)
        {
            MSFSVariableServices.Stop();
        }

        if (callbackAdded)
        {
            MSFSVariableServices.OnValuesChanged -= VS_OnValuesChanged;
            MSFSVariableServices.OnLogEntryReceived -= VS_OnLogEntryReceived;
            callbackAdded = false;
        }

        if (_simconnect == null)
        {
            return;
        }

        // Nulling the field marks the client as disconnected, so the next Connect builds a new
        // session.
        _simconnect?.Dispose();
        _simconnect = null;
    }

    private InternalClientStateChange connectionStatePublisher;
    private bool _isPaused;

    public override AcarsDataRequest HandleDataTimer()
    {
        // Taken on the same static lock the SimConnect handlers hold while mapping, so the clone
        // never sees a sample half written.
        lock (_lock)
        {
            if (_simconnect == null)
            {
                return null;
            }

            // Returns null until a mapped reply has filled the sample. It also returns null while
            // both coordinates are exactly 0, so callers must treat null as "no data yet".
            if (!_latestData.IsFilled ||
                _latestData is { Latitude: 0, Longitude: 0 })
            {
                return null;
            }

            // A deep copy, so the caller can keep or change it while later frames go on
            // overwriting _latestData.
            return _latestData.DeepClone();
        }
    }


    /// <summary>
    /// No polled request is built. Data reaches _latestData through SimConnect callbacks and is
    /// read with HandleDataTimer.
    /// </summary>
    public override AcarsDataRequest CreateDataRequest()
    {
        return null;
    }

    /// <summary>
    /// Expected to run when the window gets WM_USER_SIMCONNECT. ReceiveMessage dispatches each
    /// waiting message to the handlers attached in Connect, on this thread.
    /// </summary>
    public override void ReceiveSimConnectMessage()
    {
        try
        {
            _simconnect?.ReceiveMessage();
        }
        catch (COMException e)
        {
            // After a COM failure the session is dropped, but the variable services keep running.
            // Only the SimConnect side is reset, and a Disconnected event is published.
            Log.Error($"ReceiveSimConnectMessage: Error in Simconnect: ${e.Message}");

            _simconnect?.Dispose();
            _simconnect = null;
            connectionStatePublisher.Publish(ConnectedState.Disconnected);
        }
    }

    /// <summary>
    /// All definitions are tied to a request with a zero epsilon and no datum ID, so any change in
    /// a value counts as a change.
    /// </summary>
    private void AddDefinition(Definition def, string name, string unit, SIMCONNECT_DATATYPE stype)
    {
        try
        {
            _simconnect?.AddToDataDefinition(def, name, unit, stype, 0.0f, SimConnect.SIMCONNECT_UNUSED);
        }
        catch (COMException e)
        {
            Log.Error($"AddDefinition: Error in Simconnect: ${e.Message}");

            // A failed definition stops the whole client. The rest of the same registration then
            // finds no session and does nothing.
            Stop();
            connectionStatePublisher.Publish(ConnectedState.Disconnected);
        }
    }


    private void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        // Open notification; used only for tracing the application name SimConnect reports.
        Log.Trace("SimConnect_OnRecvOpen, app=" + data.szApplicationName);
    }

    private void SimConnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
    {
        // The sim is closing: the whole client is stopped and listeners are told it is
        // disconnected.
        Log.Info($"SimConnect_OnRecvQuit, dwid={data.dwID}");
        Stop();
        connectionStatePublisher.Publish(ConnectedState.Disconnected);
    }

    private void SimConnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        // The raw exception code is cast to the SimConnect enum, so the log shows a readable name.
        var eException = (SIMCONNECT_EXCEPTION)data.dwException;

        Log.Error($"SimConnect_OnRecvException: ${eException}");
        // Any SimConnect exception, even one caused by a single bad request, ends the session the
        // same way a quit does.
        Stop();
        connectionStatePublisher.Publish(ConnectedState.Disconnected);
    }

    private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        lock (_lock)
        {
            // The one-off startup reply and the per-frame callback share the same layout, so both
            // go to MapStaticDataRequest. Other request IDs are ignored.
            uint requestId = data.dwRequestID;
            switch (requestId)
            {
                case (uint)Request.FlightDataStartup:
                case (uint)Request.FlightDataCallback:
                    // Only the first element is read. It is boxed data that SimConnect builds from
                    // the struct type registered for this definition.
                    var dwData = (DataRequestStruct)data.dwData[0];
                    MapStaticDataRequest(dwData);
                    break;
            }
        }
    }

    private void SimConnect_OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        lock (_lock)
        {
            uint requestId = data.dwRequestID;
            switch (requestId)
            {
                // Startup replies use the smaller startup layout and produce a start request.
                // Flight-data replies by type are mapped like per-object data.
                case (uint)Request.Startup:
                    var dwData = (StartupRequestStruct)data.dwData[0];
                    MapSimConnectStartRequest(dwData);
                    break;
                case (uint)Request.FlightDataStartup:
                case (uint)Request.FlightDataCallback:
                    var flightData = (DataRequestStruct)data.dwData[0];
                    MapStaticDataRequest(flightData);
                    break;
            }
        }
    }

    private void OnSimconnectOnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
    {
        lock (_lock)
        {
            // dwData carries the event's argument. It is logged but not used.
            var uEventID = data.uEventID;
            var dwData = data.dwData;

            var eventtype = (Event)uEventID;
            Log.Debug($"Detected SystemEvent, ID={eventtype.Description()}, dwData={dwData}");
            // Only pause and unpause change state. Any event ID outside these cases throws from
            // inside the message dispatch.
            switch (eventtype)
            {
                case Event._:
                case Event.SimStart:
                case Event.SimStop:
                case Event.PositionChanged:
                    break;
                case Event.Pause:
                    HandlePause(true);
                    break;
                case Event.Unpaused:
                    HandlePause(false);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Unlike Stop, this does not detach the static variable-service handlers or reset
    /// callbackAdded.
    /// </summary>
    public override void Dispose()
    {
        if (MSFSVariableServices.IsRunning)
        {
            MSFSVariableServices.Stop();
        }

        if (_simconnect != null)
        {
            _simconnect.Dispose();
            _simconnect = null;
        }
    }

    /// <summary>
    /// Needs a live session, so CreateStartRequest (which connects) or Connect must run first.
    /// Without one, nothing is registered.
    /// </summary>
    public override void RegisterDataStreams(AcarsStartRequest startRequest)
    {
        if (_simconnect == null)
        {
            Log.Error("Simconnect error registering datastreams");
            return;
        }

        // The order of these calls is the field order of DataRequestStruct, since SimConnect fills
        // the registered struct in sequence. Adding, removing or reordering one means changing the
        // struct the same way.
        AddDefinition(Definition.FlightData, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.FlightData, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.FlightData, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.FlightData, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "INDICATED ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "GROUND ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "PLANE HEADING DEGREES MAGNETIC", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "MAGVAR", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "GPS GROUND SPEED", "knots", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "G FORCE", "GForce", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "UNLIMITED FUEL", "bool", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.FlightData, "TOTAL WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "FUEL TOTAL QUANTITY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.FlightData, "FLAPS HANDLE INDEX", "number", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.FlightData, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.FlightData, "GEAR TOTAL PCT EXTENDED", "percentage", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.FlightData, "SIMULATION RATE", "number", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.FlightData, "IS SLEW ACTIVE", "bool", SIMCONNECT_DATATYPE.INT32);

        // Engine type is read for index 0 only; per-engine values follow for slots 1 to 4. All
        // four slots are always requested, whatever the engine count.
        AddDefinition(Definition.FlightData, "ENGINE TYPE:0", "enum", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "NUMBER OF ENGINES", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "TURB ENG N2:1", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG N2:2", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG N2:3", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG N2:4", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "PROP MAX RPM PERCENT:1", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "PROP MAX RPM PERCENT:2", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "PROP MAX RPM PERCENT:3", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "PROP MAX RPM PERCENT:4", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG CORRECTED FF:1", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG CORRECTED FF:2", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG CORRECTED FF:3", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG CORRECTED FF:4", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "RECIP ENG FUEL FLOW:1", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "RECIP ENG FUEL FLOW:2", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "RECIP ENG FUEL FLOW:3", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "RECIP ENG FUEL FLOW:4", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);

        AddDefinition(Definition.FlightData, "LIGHT NAV", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT BEACON", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT TAXI", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT STROBE", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT LANDING", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT WING", "bool", SIMCONNECT_DATATYPE.INT32);

        // Ties the FlightData definition to DataRequestStruct, so replies can be cast to that type
        // in the data handlers.
        _simconnect?.RegisterDataDefineStruct<DataRequestStruct>(Definition.FlightData);


        if (ConfigMap != null)
        {
            // The rule lookup key is the aircraft title, plus the config file name after a space
            // when one is set. A title "Jet" with config "custom" gives "Jet custom".
            string title = startRequest.Title;
            if (!string.IsNullOrEmpty(startRequest.ConfigFile))
            {
                title += " " + startRequest.ConfigFile;
            }

            ConfigMap.ReadAllRules(title);
        }
    }

    /// <summary>
    /// Needs a live session and the FlightData definition. It is called only from Start, after
    /// Connect.
    /// </summary>
    private void RegisterAndStartCollection()
    {
        // Trigger the "once off" request for startup details
        _simconnect.RequestDataOnSimObjectType(Request.FlightDataStartup, Definition.FlightData, 0,
            _simConnectUserType);

        // Each subscription uses the event's Description() as the system event name, and the same
        // enum value as its client ID. OnSimconnectOnRecvEvent casts that ID back to Event.
        _simconnect.SubscribeToSystemEvent(Event.SimStart, Event.SimStart.Description());
        _simconnect.SubscribeToSystemEvent(Event.SimStop, Event.SimStop.Description());
        _simconnect.SubscribeToSystemEvent(Event.Pause, Event.Pause.Description());
        _simconnect.SubscribeToSystemEvent(Event.Unpaused, Event.Unpaused.Description());
        _simconnect.SubscribeToSystemEvent(Event.PositionChanged, Event.PositionChanged.Description());

        // Trigger the Request to be called every sim frame, from now until the request is cleared
        // request from user only, since it might be camera view dependent
        _simconnect.RequestDataOnSimObject(Request.FlightDataCallback, Definition.FlightData,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0,
            0);
    }

    private void MapStaticDataRequest(DataRequestStruct data)
    {
        // A zero year, day or time is taken as an unfilled sim clock and the reply is dropped. A
        // sample at exactly midnight zulu, time 0, is dropped too.
        if (data.Year == 0 || data.DayOfYear == 0 || data.Time == 0)
        {
            return;
        }

        // Both coordinates rounding to 0 means a position within about half a degree of 0,0, such
        // as 0.4 and -0.3. That is treated as no position yet, and the previous sample is kept.
        if (Math.Round(data.Latitude, 0) == 0 && Math.Round(data.Longitude, 0) == 0)
        {
            return;
        }

        DateTime dt;
        // The UTC date is built from day one of the year. Day of year 32 adds 31 days, and time
        // 3600 then adds one hour after midnight.
        var tmpDate = new DateTime((int)data.Year, 1, 1);
        tmpDate = tmpDate.AddDays(data.DayOfYear - 1);
        dt = tmpDate.AddSeconds(data.Time);
        dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);

        // Rejects a timestamp equal to default(DateTime).
        if (dt == default)
        {
            //invalid tick time
            return;
        }

        lock (_dataUpdateLock)
        {
            // Recreated only if null. Otherwise the same object is updated in place, so fields not
            // assigned below keep their earlier values.
            _latestData ??= new AcarsDataRequest();
            _latestData.IsFilled = true;
            // Takes the pause state last set by HandlePause, so a sample that arrives after a
            // pause event still shows it.
            _latestData.Paused = _isPaused;
            _latestData.Replay = false;
            _latestData.DateTime = dt;
            _latestData.DateTimeClient = DateTime.UtcNow;
            _latestData.Latitude = Math.Round(data.Latitude, 6);
            _latestData.Longitude = Math.Round(data.Longitude, 6);
            _latestData.PlaneAltitude = Math.Round(data.PlaneAltitude, 2);
            // GroundAltitude is the terrain elevation the sim reports, rounded to 2 places.
            _latestData.GroundAltitude = Math.Round(data.GroundAltitude, 2);
            // The sign of pitch is flipped before rounding to whole degrees. Bank is rounded
            // without a flip.
            _latestData.Pitch = Math.Round(data.Pitch * -1, 0);
            _latestData.Bank = Math.Round(data.Bank, 0);
            _latestData.Heading = data.Heading.NormalizeHeading();
            _latestData.HeadingMagnetic = data.HeadingMagnetic.NormalizeHeading();
            _latestData.MagVar = Math.Round(data.MagVar, 2);
            _latestData.GroundSpeed = Math.Round(data.GroundSpeed, 2);
            _latestData.AirspeedIndicated = Math.Round(data.IndicatedSpeed, 2);
            _latestData.VerticalSpeedDbl = Math.Round(data.VerticalSpeed, 4);
            // The touchdown fields get the current vertical speed and G force on every sample.
            // Whatever reads them at landing sees the last frame before the read.
            _latestData.VerticalSpeedTouchdown = Math.Round(data.VerticalSpeed, 4);
            _latestData.GForceDbl = Math.Round(data.GForce, 2);
            _latestData.GForceTouchDown = Math.Round(data.GForce, 2);
            _latestData.UnlimitedFuel = data.UnlimitedFuel;
            _latestData.TotalWeight = Math.Round(data.TotalWeight, 2);
            _latestData.FuelQuantity = Math.Round(data.FuelQuantity, 2);
            _latestData.ParkBrake = data.ParkingBrake;
            _latestData.Flaps = (int)data.FlapsIndex;
            // The gear counts as up only when extension is exactly 0. Any partial extension, such
            // as 0.5 percent, reads as down.
            _latestData.GearUp = data.GearExtendedPct == 0;
            _latestData.SimRateDbl = data.SimulationRate;
            _latestData.OnGround = data.OnGround;
            _latestData.SlewActive = data.SlewActive;
            _latestData.EngineType = MapEngineType(data.EngineType);
            // Each array's length equals the engine count. Zero engines gives empty arrays, and
            // with more than four engines the slots past index 3 stay 0.
            _latestData.EngineCount = Convert.ToInt16(data.EngineCount);
            _latestData.EngineN2Percent = new float[_latestData.EngineCount];
            _latestData.EngineFuelFlow = new float[_latestData.EngineCount];

            if (_latestData.EngineCount >= 1)
            {
                // Only piston engines read the prop RPM and recip fuel-flow fields. All other
                // types, including Prop and Heli, read the turbine N2 and fuel-flow fields.
                if (_latestData.EngineType == EngineType.Piston)
                {
                    _latestData.EngineN2Percent[0] = Convert.ToSingle(Math.Round(data.PropEng1N2, 2));
                    _latestData.EngineFuelFlow[0] = Convert.ToSingle(Math.Round(data.PropEng1FuelFlow, 2));
                }
                else
                {
                    _latestData.EngineN2Percent[0] = Convert.ToSingle(Math.Round(data.TurbEng1N2, 2));
                    _latestData.EngineFuelFlow[0] = Convert.ToSingle(Math.Round(data.TurbEng1FuelFlow, 2));
                }
            }

            if (_latestData.EngineCount >= 2)
            {
                if (_latestData.EngineType == EngineType.Piston)
                {
                    _latestData.EngineN2Percent[1] = Convert.ToSingle(Math.Round(data.PropEng2N2, 2));
                    _latestData.EngineFuelFlow[1] = Convert.ToSingle(Math.Round(data.PropEng2FuelFlow, 2));
                }
                else
                {
                    _latestData.EngineN2Percent[1] = Convert.ToSingle(Math.Round(data.TurbEng2N2, 2));
                    _latestData.EngineFuelFlow[1] = Convert.ToSingle(Math.Round(data.TurbEng2FuelFlow, 2));
                }
            }

            if (_latestData.EngineCount >= 3)
            {
                if (_latestData.EngineType == EngineType.Piston)
                {
                    _latestData.EngineN2Percent[2] = Convert.ToSingle(Math.Round(data.PropEng3N2, 2));
                    _latestData.EngineFuelFlow[2] = Convert.ToSingle(Math.Round(data.PropEng3FuelFlow, 2));
                }
                else
                {
                    _latestData.EngineN2Percent[2] = Convert.ToSingle(Math.Round(data.TurbEng3N2, 2));
                    _latestData.EngineFuelFlow[2] = Convert.ToSingle(Math.Round(data.TurbEng3FuelFlow, 2));
                }
            }

            if (_latestData.EngineCount >= 4)
            {
                if (_latestData.EngineType == EngineType.Piston)
                {
                    _latestData.EngineN2Percent[3] = Convert.ToSingle(Math.Round(data.PropEng4N2, 2));
                    _latestData.EngineFuelFlow[3] = Convert.ToSingle(Math.Round(data.PropEng4FuelFlow, 2));
                }
                else
                {
                    _latestData.EngineN2Percent[3] = Convert.ToSingle(Math.Round(data.TurbEng4N2, 2));
                    _latestData.EngineFuelFlow[3] = Convert.ToSingle(Math.Round(data.TurbEng4FuelFlow, 2));
                }
            }

            // Sim light values are copied only for lights the aircraft defines no LVar for.
            // Defined lights are owned by VS_OnValuesChanged, so the two sources never overwrite
            // each other.
            if (!AircraftFeatures.HasFeature(AircraftFeature.Nav))
            {
                _latestData.NavigationLights = data.NavigationLights;
            }

            if (!AircraftFeatures.HasFeature(AircraftFeature.Beacon))
            {
                _latestData.BeaconLights = data.BeaconLights;
            }

            if (!AircraftFeatures.HasFeature(AircraftFeature.Taxi))
            {
                _latestData.TaxiLights = data.TaxiLights;
            }

            if (!AircraftFeatures.HasFeature(AircraftFeature.Strobe))
            {
                _latestData.StrobeLights = data.StrobeLights;
            }

            if (!AircraftFeatures.HasFeature(AircraftFeature.Landing))
            {
                _latestData.LandingLights = data.LandingLights;
            }

            if (!AircraftFeatures.HasFeature(AircraftFeature.Wing))
            {
                _latestData.WingLights = data.WingLights;
            }
        }
    }

    private void VS_OnValuesChanged(object sender, EventArgs e)
    {
        // Nothing is done until aircraft features are loaded and at least one LVar has changed.
        if (AircraftFeatures == null || _latestData == null) return;
        if (MSFSVariableServices.LVarsChanged == null || MSFSVariableServices.LVarsChanged.Count == 0) return;

        lock (_lvarUpdateLock)
        {
            var changed = false;
            // Every feature LVar is refreshed, not only those in the changed set. Keys that are
            // empty or unknown to the variable services are skipped.
            foreach (var f in AircraftFeatures.FeatureLVarIterator())
            {
                if (f == null || string.IsNullOrEmpty(f.LookupKey) || !MSFSVariableServices.LVars.Exists(f.LookupKey))
                {
                    continue;
                }

                var newVal = MSFSVariableServices.LVars[f.LookupKey].Value;

                if (f.Value != newVal)
                {
                    Log.Trace($"LVar {f.LookupKey} found changed, value={newVal}, old={f.Value}");
                }

                // The value is stored whether or not it differs. Changed turns true as soon as any
                // known LVar is found, so the light fields below are rewritten on each pass.
                f.Value = MSFSVariableServices.LVars[f.LookupKey].Value;
                changed = true;
            }

            if (!changed) return;

            // Nested inside _lvarUpdateLock, but _lock is not taken here.
            lock (_dataUpdateLock)
            {
                // Each defined light is set from IsFeatureOn using the values just copied into the
                // feature list.
                if (AircraftFeatures.HasFeature(AircraftFeature.Nav))
                {
                    _latestData.NavigationLights = AircraftFeatures.IsFeatureOn(AircraftFeature.Nav);
                }

                if (AircraftFeatures.HasFeature(AircraftFeature.Beacon))
                {
                    _latestData.BeaconLights = AircraftFeatures.IsFeatureOn(AircraftFeature.Beacon);
                }

                if (AircraftFeatures.HasFeature(AircraftFeature.Taxi))
                {
                    _latestData.TaxiLights = AircraftFeatures.IsFeatureOn(AircraftFeature.Taxi);
                }

                if (AircraftFeatures.HasFeature(AircraftFeature.Strobe))
                {
                    _latestData.StrobeLights = AircraftFeatures.IsFeatureOn(AircraftFeature.Strobe);
                }

                if (AircraftFeatures.HasFeature(AircraftFeature.Landing))
                {
                    _latestData.LandingLights = AircraftFeatures.IsFeatureOn(AircraftFeature.Landing);
                }

                if (AircraftFeatures.HasFeature(AircraftFeature.Wing))
                {
                    _latestData.WingLights = AircraftFeatures.IsFeatureOn(AircraftFeature.Wing);
                }
            }
        }
    }

    /// <summary>
    /// The simulator sends no data while paused, so the latest sample takes the pause at once.
    /// </summary>
    protected void HandlePause(bool paused)
    {
        // Sets both the current sample and _isPaused. Later samples from MapStaticDataRequest then
        // carry the same state.
        _latestData.Paused = _isPaused = paused;
    }

    public override void CreateStartRequest()
    {
        // Connects first, so this is the usual entry point before RegisterDataStreams.
        Connect();

        // Field order must match StartupRequestStruct. Unlike FlightData, this layout reads PLANE
        // ALTITUDE and also includes gear retractability and the aircraft title.
        AddDefinition(Definition.Startup, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.Startup, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.Startup, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.Startup, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.Startup, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.Startup, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.Startup, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.Startup, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.Startup, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);

        AddDefinition(Definition.Startup, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.Startup, "IS GEAR RETRACTABLE", "bool", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.Startup, "BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.Startup, "ENGINE TYPE:0", "enum", SIMCONNECT_DATATYPE.INT32);

        // The title has no unit and is read as a fixed 256-byte string.
        AddDefinition(Definition.Startup, "TITLE", null, SIMCONNECT_DATATYPE.STRING256);

        _simconnect?.RegisterDataDefineStruct<StartupRequestStruct>(Definition.Startup);

        // A one-off request for the user aircraft. The reply is handled by
        // SimConnect_OnRecvSimobjectDataBytype on a later message pump, not within this call.
        _simconnect?.RequestDataOnSimObjectType(Request.Startup, Definition.Startup, 0, _simConnectUserType);
    }

    private void MapSimConnectStartRequest(StartupRequestStruct data)
    {
        // Unlike the flight-data mapping, a near-zero position here does not drop the reply. It is
        // set to exactly 0,0 and sent on.
        if (Math.Round(data.Latitude, 0) == 0 && Math.Round(data.Longitude, 0) == 0)
        {
            data.Latitude = 0;
            data.Longitude = 0;
        }

        // A zero year or day of year means the sim has not filled its clock yet; the reply is
        // dropped, since DateTime needs a year of at least 1.
        if (data.Year == 0 || data.DayOfYear == 0)
        {
            return;
        }

        DateTime tickTime;

        // The date is built as in MapStaticDataRequest, but a time of 0 is accepted here.
        var tmpDate = new DateTime((int)data.Year, 1, 1);
        tmpDate = tmpDate.AddDays(data.DayOfYear - 1);
        tickTime = tmpDate.AddSeconds(data.Time);
        tickTime = DateTime.SpecifyKind(tickTime, DateTimeKind.Utc);

        var startRequest = new AcarsStartRequest
        {
            DateTimeClient = DateTime.UtcNow,
            SimType = SimType.MSFS,
            Latitude = new FsLatitude(data.Latitude),
            Longitude = new FsLongitude(data.Longitude),
            Heading = data.Heading.NormalizeHeading(),
            DateTime = tickTime,
            OnGround = data.OnGround,
            GearRetractable = data.GearRetractable,
            Title = data.Title,
            ParkBrake = data.ParkingBrake,
            EngineType = MapEngineType(data.EngineType),
            AircraftType = AircraftType.AIRLINER
        };
        // Airliner is the default type. Only a helicopter engine type switches it to rotorcraft.
        startRequest.AircraftType = AircraftType.AIRLINER;
        if (startRequest.EngineType == EngineType.Heli)
        {
            startRequest.AircraftType = AircraftType.ROTORCRAFT;
        }

        _startRequest = startRequest;

        // Listeners of the StartRequest event get the same object that is kept in _startRequest.
        Events.GetEvent<Acars.Events.StartRequest>().Publish(startRequest);
    }

    private static EngineType MapEngineType(int engineType)
    {
        // Codes other than those listed, including 4, fall back to Jet.
        return engineType switch
        {
            0 => EngineType.Piston,
            1 => EngineType.Jet,
            2 => EngineType.None,
            3 => EngineType.Heli,
            5 => EngineType.Prop,
            _ => EngineType.Jet
        };
    }

    public override void SendEventToSim(SimEvent ev)
    {
        if (_simconnect == null) return;
        // PauseOn is the only event sent. Any other SimEvent is ignored, as is any call without a
        // session.
        if (ev == SimEvent.PauseOn)
        {
            // The event goes to the user aircraft with a data value of 0, and the group ID is read
            // as a priority level.
            _simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, SimEvent.PauseOn, 0,
                Groups.IdPriorityStandard, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }
    }
}
