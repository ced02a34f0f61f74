/*
 * Connects to Microsoft Flight Simulator through SimConnect and turns its data into the
 * application's ACARS events. Connect opens a session tied to the base window handle and hooks the
 * receive callbacks. Those callbacks only fire when ReceiveSimConnectMessage pumps the queue.
 * Start requests the FlightData definition built by RegisterDataStreams, both once and on every
 * changed sim frame. Each reply overwrites one shared AcarsDataRequest under a static lock, and a
 * timer publishes a deep copy of it. CreateStartRequest defines a separate Startup data set, and
 * its one-time reply is published as a StartRequest event.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using Acars.Config;
using Acars.Events;
using Acars.Helpers;
using Acars.SimClient.ConfigMapper;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using Force.DeepCloner;
using Microsoft.FlightSimulator.SimConnect;
using NLog;
using Prism.Events;
using FsLatitude = FSUIPC.FsLatitude;
using FsLongitude = FSUIPC.FsLongitude;

namespace Acars.SimClient.MSFS
{
    public class MsFsClient : SimClientBase
    {

        private static NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null means no open session. Connect returns early while it is set, and Stop disposes it
        /// and resets it to null so a later Connect opens a new one.
        /// </summary>
        private SimConnect _simconnect = null;
        /// <summary>
        /// The single snapshot that MapStaticDataRequest overwrites field by field and
        /// HandleDataTimer reads. Both touch it only under _lock, so the timer never copies a
        /// half-written sample.
        /// </summary>
        private AcarsDataRequest _latestData = new AcarsDataRequest();

        /// <summary>
        /// Static, so every MsFsClient instance shares this one lock.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the thread that pumps
        /// SimConnect messages, which is why the snapshot is guarded by _lock.
        /// </summary>
        public System.Timers.Timer DataTimer;
        /// <summary>
        /// The window message id, above WM_USER (0x0400), that SimConnect posts to m_hWnd when
        /// messages are waiting. The window procedure must answer it by calling
        /// ReceiveSimConnectMessage.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402;
        /// <summary>
        /// Not assigned in this class, so it keeps the enum default, which SimConnect defines as
        /// USER. The by-type requests below therefore target the user's own aircraft.
        /// </summary>
        private SIMCONNECT_SIMOBJECT_TYPE simConnectUserType;

        private readonly ConfigMapper.ConfigMapper _configMapper;

        public MsFsClient(IEventAggregator events) : base(events)
        {
            // The timer must exist before SetDataRate writes its Interval. It is only started
            // later, by Start.
            DataTimer = new System.Timers.Timer();
            DataTimer.Elapsed += HandleDataTimer;
            SetDataRate(DataInterval.Normal);

            _configMapper = new ConfigMapper.ConfigMapper(SimType.MSFS);
        }

        public void SetDataRate(DataInterval interval)
        {
            // Timer.Interval is in milliseconds and must be greater than zero. Setting it on a
            // running timer restarts the countdown.
            DataTimer.Interval = DataRates.GetDataRate(interval);
        }

        public override bool Connect(string address = "", bool enable_retry = false)
        {
            
            // An open session is reused, so handlers are never attached twice.
            if (_simconnect != null)
            {
                return true;
            }

            try
            {
                // Opening the session throws COMException when the simulator is not running. In
                // that case _simconnect is never assigned and stays null, so a later Connect tries
                // again.
                _simconnect = new SimConnect("vmsacars", m_hWnd, WM_USER_SIMCONNECT, null, 0);

                /// Listen to connect and quit msgs
                _simconnect.OnRecvOpen += new SimConnect.RecvOpenEventHandler(SimConnect_OnRecvOpen);
                _simconnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(SimConnect_OnRecvQuit);

                /// Listen to exceptions
                _simconnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(SimConnect_OnRecvException);

                /// Listen to events
                _simconnect.OnRecvEvent += OnSimconnectOnRecvEvent;

                /// Listen for received sim object data
                _simconnect.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;
                // Both object-data callbacks are needed: by-type requests answer through
                // OnRecvSimobjectDataBytype, and per-object requests answer through
                // OnRecvSimobjectData.
                _simconnect.OnRecvSimobjectDataBytype += SimConnect_OnRecvSimobjectDataBytype;
            }
            catch (COMException ex)
            {
                Logger.Error($"MSFS Connection Error: {ex.Message}");
                // Callers see only SimClientError; the COM detail goes to the log.
                throw new SimClientError($"Could not connect to Microsoft Flight Simulator");
            }

            return true;
        }

        public override void Start()
        {
            // If Connect throws, neither the requests nor the timer are started.
            Connect("");
            RegisterAndStartCollection();
            DataTimer.Start();            
        }

        public override void Stop()
        {
            // The timer is stopped first so nothing is published after the session is gone. The
            // last snapshot in _latestData is kept.
            DataTimer.Stop();
            if (_simconnect == null)
            {
                return;
            }

            // After this, ReceiveSimConnectMessage is a no-op until Connect opens a new session.
            _simconnect.Dispose();
            _simconnect = null;
        }

        public override void ReceiveSimConnectMessage()
        {
            try
            {
                // ReceiveMessage dispatches every queued message to the handlers above,
                // synchronously on the calling thread.
                _simconnect?.ReceiveMessage();
            }
            catch (COMException e)
            {
                // The error is logged and not rethrown, so the caller's message loop keeps
                // running.
                Logger.Error($"ReceiveSimConnectMessage: Error in Simconnect: ${e.Message}");
            }
        }

        private void AddDefinition(DEFINITION def, string name, string unit, SIMCONNECT_DATATYPE stype)
        {
            // Each call appends one field. The order of calls must match the field order of the
            // struct later registered for that definition. Epsilon 0 means any change at all
            // counts for the CHANGED request flag.
            _simconnect.AddToDataDefinition(def, name, unit, stype, 0.0f, SimConnect.SIMCONNECT_UNUSED);
        }

        private void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {

        }

        private void SimConnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            Logger.Info("SimConnect_OnRecvQuit");
        }

        private void SimConnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            // Converts the raw code to the SimConnect enum so the log shows its name.
            SIMCONNECT_EXCEPTION eException = (SIMCONNECT_EXCEPTION)data.dwException;
            Logger.Error($"SimConnect_OnRecvException: ${eException.ToString()}");
        }

        private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            lock (_lock)
            {
                var requestId = data.dwRequestID;
                switch (requestId)
                {
                    case (uint)REQUEST.FlightDataStartup:
                    case (uint)REQUEST.FlightDataCallback:
                        // dwData[0] is already marshalled into the struct registered for
                        // FlightData by RegisterDataDefineStruct. Replies for other request ids
                        // are ignored.
                        MapStaticDataRequest((DataRequestStruct)data.dwData[0]);
                        break;
                    default:
                        return;
                }
            }
        }


        private void SimConnect_OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            lock (_lock)
            {
                var requestId = data.dwRequestID;
                switch (requestId)
                {
                    case (uint)REQUEST.Startup:
                        // The one-time Startup reply arrives here, because CreateStartRequest asks
                        // for it by type.
                        MapSimConnectStartRequest((StartupRequestStruct)data.dwData[0]);
                        break;
                    case (uint)REQUEST.FlightDataStartup:
                    case (uint)REQUEST.FlightDataCallback:
                        MapStaticDataRequest((DataRequestStruct)data.dwData[0]);
                        break;

                    default:
                        return;
                }
            }
        }

        private void OnSimconnectOnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
        {
            lock (_lock)
            {
                // System events are only logged; they change no state.
                var eventId = (EVENT)data.uEventID;
                var receivedData = data.dwData;
                Logger.Debug($"Detected SystemEvent, ID={eventId.Description()}, dwData={receivedData}");
                
            }
        }

        public void HandleDataTimer(object sender, ElapsedEventArgs e)
        {
            AcarsDataRequest data;
            lock (_lock)
            {
                // Nothing is published until at least one sample has passed the checks in
                // MapStaticDataRequest.
                if (!_latestData.IsFilled)
                {
                    return;
                }

                // A position of exactly 0,0 is treated as not yet valid and skipped.
                if (_latestData.Latitude == 0.0 && _latestData.Longitude == 0.0)
                {
                    return;
                }

                // The clone is made inside the lock and published outside it, so subscribers get
                // an independent copy and never hold _lock.
                data = _latestData.DeepClone();
            }

            DataPublisher.Publish(data);
        }

        public override void RegisterDataStreams(AcarsStartRequest startRequest)
        {
            /// Flight Data
            AddDefinition(DEFINITION.FlightData, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.INT32);
            // The field order from ZULU YEAR onward must match DataRequestStruct. The unit strings
            // decide the scale, for example feet, knots and feet per minute. Booleans are read as
            // INT32.
            AddDefinition(DEFINITION.FlightData, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "INDICATED ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "GROUND ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "PLANE HEADING DEGREES MAGNETIC", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "MAGVAR", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "GPS GROUND SPEED", "knots", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "G FORCE", "GForce", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "UNLIMITED FUEL", "bool", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "FUEL TOTAL QUANTITY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "FLAPS HANDLE INDEX", "number", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "GEAR TOTAL PCT EXTENDED", "percentage", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.FlightData, "SIMULATION RATE", "number", SIMCONNECT_DATATYPE.INT32);

            AddDefinition(DEFINITION.FlightData, "LIGHT NAV ON", "bool", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "LIGHT BEACON ON", "bool", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "LIGHT TAXI ON", "bool", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "LIGHT STROBE ON", "bool", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "LIGHT LANDING ON", "bool", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.FlightData, "LIGHT WING ON", "bool", SIMCONNECT_DATATYPE.INT32);

            // Tells the managed wrapper to marshal FlightData replies into DataRequestStruct,
            // which the casts in both data handlers rely on.
            _simconnect.RegisterDataDefineStruct<DataRequestStruct>(DEFINITION.FlightData);
        }

        protected void RegisterAndStartCollection()
        {
            // A radius of 0 with the user type returns only the user's aircraft. This one-time
            // reply gives a first sample before any frame change is reported.
            _simconnect.RequestDataOnSimObjectType(REQUEST.FlightDataStartup, DEFINITION.FlightData, 0, simConnectUserType);

            /// Add Events
            _simconnect.SubscribeToSystemEvent(EVENT.SimStart, EVENT.SimStart.Description());
            // Each of these events is delivered to OnSimconnectOnRecvEvent, which only logs it.
            _simconnect.SubscribeToSystemEvent(EVENT.SimStop, EVENT.SimStop.Description());
            _simconnect.SubscribeToSystemEvent(EVENT.Pause, EVENT.Pause.Description());
            _simconnect.SubscribeToSystemEvent(EVENT.Unpaused, EVENT.Unpaused.Description());
            _simconnect.SubscribeToSystemEvent(EVENT.PositionChanged, EVENT.PositionChanged.Description());

            // SIM_FRAME with CHANGED sends a reply only on frames where some FlightData value
            // differs. Origin, interval and limit of 0 mean every such frame, with no end.
            _simconnect.RequestDataOnSimObject(REQUEST.FlightDataCallback, DEFINITION.FlightData, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
        }

        protected void MapStaticDataRequest(DataRequestStruct data)
        {
            // Zero date parts mean the sim clock is not filled yet, and new DateTime with year 0
            // would throw. A sample taken at exactly 00:00:00 zulu is also dropped.
            if (data.Year == 0 || data.DayOfYear == 0 || data.Time == 0)
            {
                return;
            }

            // Rounding to whole degrees drops any fix within half a degree of 0,0. For example,
            // 0.4 and -0.3 both round to 0 and are skipped. Math.Round rounds halves to even, so
            // 0.5 also rounds to 0.
            if (Math.Round(data.Latitude, 0) == 0 && Math.Round(data.Longitude, 0) == 0)
            {
                return;
            }

            var dtStart = new DateTime((int)data.Year, 1, 1);
            // Day 1 is 1 January, so DayOfYear 32 adds 31 days. Time is seconds since midnight, so
            // Time 3600 then adds one hour.
            dtStart = dtStart.AddDays(data.DayOfYear - 1);
            var dt = dtStart.AddSeconds(data.Time);

            if (dt == new DateTime())
            {
                return;
            }

            _latestData.DateTime = dt;
            // Local receipt time, kept apart from the sim's own zulu time in DateTime.
            _latestData.DateTimeClient = DateTime.UtcNow;
            _latestData.Latitude = data.Latitude;
            _latestData.Longitude = data.Longitude;
            _latestData.PlaneAltitude = data.PlaneAltitude;
            // GroundAltitude is the terrain elevation the sim reports.
            _latestData.GroundAltitude = data.GroundAltitude;
            _latestData.Pitch = data.Pitch;
            _latestData.Bank = data.Bank;
            // The int cast truncates toward zero, so 359.7 becomes 359.
            _latestData.Heading = (int)data.Heading;
            _latestData.HeadingMagnetic = (int) data.HeadingMagnetic;
            _latestData.MagVar = data.MagVar;
            _latestData.GroundSpeed = data.GroundSpeed;
            _latestData.AirspeedIndicated = data.IndicatedSpeed;
            _latestData.VerticalSpeedDbl = data.VerticalSpeed;
            _latestData.GForceDbl = data.GForce;
            _latestData.UnlimitedFuel = data.UnlimitedFuel;
            _latestData.FuelQuantity = data.FuelQuantity;
            _latestData.ParkBrake = data.ParkingBrake;
            _latestData.FlapsIndex = (int) data.FlapsIndex;
            // Only exactly 0.0 percent counts as gear up; any partial extension counts as down.
            _latestData.GearUp = data.GearExtendedPct == 0.0;
            _latestData.SimRate = (int) data.SimulationRate;
            // Truncated, while VerticalSpeedDbl above keeps the fraction.
            _latestData.VerticalSpeed = (int) data.VerticalSpeed;
            // Touchdown is the sample where the previous OnGround was false and the new one is
            // true. This check must run before the next line overwrites OnGround.
            if (!_latestData.OnGround && data.OnGround)
            {
                _latestData.VerticalSpeedTouchdown = data.VerticalSpeed;
                _latestData.GForceTouchDown = data.GForce;
            }
            _latestData.OnGround = data.OnGround;
            _latestData.NavigationLights = data.NavigationLights;
            _latestData.BeaconLights = data.BeaconLights;
            _latestData.TaxiLights = data.TaxiLights;
            _latestData.StrobeLights = data.StrobeLights;
            _latestData.LandingLights = data.LandingLights;
            _latestData.WingLights = data.WingLights;
            // From here on, HandleDataTimer may publish the snapshot.
            _latestData.IsFilled = true;

            // Every accepted sample clears both flags.
            _latestData.Paused = false;
            _latestData.Replay = false;
        }

        protected void HandlePause(bool Paused)
        {
            
        }

        public override void CreateStartRequest()
        {
            // Reuses an open session, so this can run before or after Start.
            Connect("");

            // A separate definition with its own field order, matching StartupRequestStruct. It
            // reads PLANE ALTITUDE instead of indicated altitude and adds IS GEAR RETRACTABLE.
            AddDefinition(DEFINITION.Startup, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.Startup, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.Startup, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.Startup, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.Startup, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.Startup, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.Startup, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.Startup, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.Startup, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            AddDefinition(DEFINITION.Startup, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32);
            AddDefinition(DEFINITION.Startup, "IS GEAR RETRACTABLE", "bool", SIMCONNECT_DATATYPE.INT32);

            _simconnect.RegisterDataDefineStruct<StartupRequestStruct>(DEFINITION.Startup);
            // The reply reaches SimConnect_OnRecvSimobjectDataBytype and then
            // MapSimConnectStartRequest.
            _simconnect.RequestDataOnSimObjectType(REQUEST.Startup, DEFINITION.Startup, 0, simConnectUserType);
        }

        protected void MapSimConnectStartRequest(StartupRequestStruct data)
        {
            // Unlike flight data, a fix near 0,0 is not dropped here. It is snapped to exactly 0,0
            // and the start request still goes out.
            if (Math.Round(data.Latitude, 0) == 0 && Math.Round(data.Longitude, 0) == 0)
            {
                data.Latitude = 0;
                data.Longitude = 0;
            }

            // As in MapStaticDataRequest, a zero year or day means the sim has not filled the
            // clock yet; the reply is dropped, since new DateTime(0, 1, 1) would throw.
            if (data.Year == 0 || data.DayOfYear == 0)
            {
                return;
            }

            // Time is not checked here, so a start at exactly midnight zulu is accepted. For
            // example, DayOfYear 1 and Time 0 give 00:00 on 1 January.
            var dtStart = new DateTime((int)data.Year, 1, 1);
            dtStart = dtStart.AddDays(data.DayOfYear - 1);
            var dt = dtStart.AddSeconds(data.Time);

            // Latitude and longitude are wrapped in the FSUIPC coordinate types, built from the
            // decimal-degree values.
            var start = new AcarsStartRequest
            {
                DateTimeClient = DateTime.UtcNow,
                SimType = SimType.MSFS,
                Latitude = new FsLatitude(data.Latitude),
                Longitude = new FsLongitude(data.Longitude),
                DateTime = dt,
                OnGround = data.OnGround,
                GearRetractable = data.GearRetractable
            };
            // This runs inside the by-type handler's lock. Subscribers invoked on the publisher
            // thread therefore run while _lock is held, and the timer waits until they return.
            Events.GetEvent<StartRequest>().Publish(start);
        }
    }
}
