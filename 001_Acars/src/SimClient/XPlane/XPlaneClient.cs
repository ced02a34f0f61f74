/*
 * Polls an X-Plane simulator over UDP and turns grouped dataref values into start and periodic
 * data requests. Field initializers register the "Start" group, and RegisterDataStreams rebuilds
 * the "Data" group together with the ConfigMapper rules. On each timer tick, HandleDataTimer calls
 * CreateDataRequest. That calls GetGroup, which sends the group's prebuilt GETD bytes, reads one
 * reply under a static lock and lets ParseResponse write values into the shared DRef objects. The
 * request is then built from those objects and published as a deep copy, and CreateStartRequest
 * follows the same path with the "Start" group. RegisterDataStreams must have run before the timer
 * fires, because the tick reads the ad_ fields and the "Data" bytes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using Acars.Config;
using Acars.Events;
using Acars.Messages;
using Acars.SimClient.ConfigMapper;
using AcarsLib.Enums;
using FSUIPC;
using FlatBuffers;
using NLog;
using Prism.Events;
using Timer = System.Timers.Timer;
using ValueType = Acars.Messages.ValueType;
using TimeZoneConverter;
using GeoTimeZone;

namespace Acars.SimClient.XPlane {
    public class XPlaneClient : SimClientBase {
        #region Members

        /// <summary>
        /// Each ad_ field is null until RegisterDataStreams points it at a DRef in the shared
        /// "Data" group.
        /// </summary>
        private          DRef<int>          ad_localDateDays;
        private          DRef<int>          ad_localTimeSeconds;
        private          DRef<bool>         ad_OnGround;
        private          DRef<bool>         ad_ParkingBrake;
        private          DRef<double>       ad_ParkingBrakeRatio;
        private          DRef<int>          ad_SimRate;
        private          DRef<int>          ad_SimGroundSpeed;
        private          DRef<bool>         ad_Paused;
        private          DRef<bool>         ad_InReplay;
        private          DRef<bool>         ad_GearUp;
        private          DRef<double>       ad_Lat;
        private          DRef<double>       ad_Lon;
        private          DRef<double>       ad_Pitch;
        private          DRef<double>       ad_Bank;
        private          DRef<double>       ad_GForce;
        private          DRef<double>       ad_Heading;
        private          DRef<double>       ad_MagVar;
        private          DRef<double>       ad_GroundAlt;
        private          DRef<double>       ad_PlaneAlt;
        private          DRef<double>       ad_GroundSpeed;
        private          DRef<double>       ad_IAS;
        private          DRef<double>       ad_VertSpeed;
        private          DRef<double>       ad_FuelWeight;
        private          DRef<double>       ad_ThrottlePos;
        private          DRef<double>       ad_EngineN1;
        private          DRef<double>       ad_EngineRPM;
        /// <summary>
        /// Last UTC time computed from sim data; a December value followed by a January one marks a
        /// new year.
        /// </summary>
        private          DateTime           previousDateTime = new DateTime();
        /// <summary>
        /// On-ground state from the previous data tick, used to spot the air-to-ground transition.
        /// </summary>
        private          bool               xpOnGround;

        /// <summary>
        /// These initializers run for every instance, but AddToGroup returns the existing DRef for
        /// a known name, so all instances share the same "Start" objects.
        /// </summary>
        private readonly DRef<string> as_Title         = AddToGroup<string>( "Start", "sim/aircraft/view/acf_descrip" );
        private readonly DRef<int>    as_localDateDays = AddToGroup<int>( "Start", "sim/time/local_date_days" );

        private readonly DRef<int>    as_localTimeSeconds =
            AddToGroup<int>( "Start", "sim/time/local_time_sec" );

        private readonly DRef<double> as_Lat       = AddToGroup<double>( "Start", "sim/flightmodel/position/latitude" );
        private readonly DRef<double> as_Lon       = AddToGroup<double>( "Start", "sim/flightmodel/position/longitude" );
        /// <summary>
        /// Read as int, so a compass value of 359.7 becomes 359.
        /// </summary>
        private readonly DRef<int>    as_Heading   = AddToGroup<int>( "Start", "sim/cockpit/misc/compass_indicated" );

        private readonly DRef<double> as_MagVar =
            AddToGroup<double>( "Start", "sim/flightmodel/position/magnetic_variation" );

        private readonly DRef<bool>   as_OnGround       = AddToGroup<bool>( "Start", "sim/flightmodel/failures/onground_any" );
        private readonly DRef<bool>   as_ParkingBrake   = AddToGroup<bool>( "Start", "sim/flightmodel/controls/parkbrake" );
        private readonly DRef<bool>   as_Paused         = AddToGroup<bool>( "Start", "sim/time/paused" );
        private readonly DRef<int>    as_EngineType     = AddToGroup<int>( "Start", "sim/aircraft/prop/acf_en_type" );
        private readonly DRef<int>    as_EngineCount    = AddToGroup<int>( "Start", "sim/aircraft/engine/acf_num_engines" );
        private readonly DRef<int>    as_FlapsCount     = AddToGroup<int>( "Start", "sim/aircraft/controls/acf_flap_detents" );
        private readonly DRef<double> as_PropRpmMax     = AddToGroup<double>( "Start", "sim/aircraft/prop/acf_des_rpm_prp" );

        /// <summary>
        /// Every request goes to this UDP port on the address given to Connect.
        /// </summary>
        const          int                _xpconnectPort = 49100;
        /// <summary>
        /// Receive overwrites this with the sender of each reply.
        /// </summary>
        private        IPEndPoint         _connectEndpoint = new( IPAddress.Any, 0 );
        private        UdpClient          _socket;
        private        string             _ipAddress       = IPAddress.Loopback.ToString();
        public         Timer              DataTimer;
        private        bool               _connected;
        private static readonly Logger SocketLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The sim supplies only a day number, so the year comes from the clock at type load and is
        /// advanced on a December-to-January wrap; being static, it is shared by all instances.
        /// </summary>
        private static int currentYear = DateTime.UtcNow.Year;

        /// <summary>
        /// Used only by ParseResponse, so reply parsing never overlaps even outside SocketLock.
        /// </summary>
        private static readonly SemaphoreSlim ThreadLock = new( 1, 1 );

        /// <summary>
        /// Pairs each request with its reply on the shared socket.
        /// </summary>
        private static readonly object SocketLock = new();

        /// <summary>
        /// Holds the per-aircraft rules that answer the light queries in CreateDataRequest.
        /// </summary>
        private readonly ConfigMapper.ConfigMapper ConfigMapper;

        #endregion

        /// <summary>
        /// Provide the prerequisites for the data stream
        /// </summary>
        /// <param name="startRequest"></param>
        public override void RegisterDataStreams( AcarsStartRequest startRequest ) {
            // The "Data" dictionary is emptied in place and its bytes removed, so the re-added
            // names get Index values counting from 0 again and the packet is rebuilt from this
            // list alone.
            DRefGroup.ClearAllInGroup( "Data" );
            ConfigMapper.ClearAllFeatures();

            // Each AddToGroup call rebuilds the group's GETD packet, so after the last call it
            // lists all 26 names in this order.
            ad_localDateDays     = AddToGroup<int>( "Data", "sim/time/local_date_days" );
            ad_localTimeSeconds  = AddToGroup<int>( "Data", "sim/time/local_time_sec" );
            ad_OnGround          = AddToGroup<bool>( "Data", "sim/flightmodel/failures/onground_any" );
            ad_ParkingBrake      = AddToGroup<bool>( "Data", "sim/flightmodel/controls/parkbrake" );
            ad_ParkingBrakeRatio = AddToGroup<double>( "Data", "sim/cockpit2/controls/parking_brake_ratio" );
            ad_SimRate           = AddToGroup<int>( "Data", "sim/time/sim_speed" );
            ad_SimGroundSpeed    = AddToGroup<int>( "Data", "sim/time/ground_speed" );
            ad_Paused            = AddToGroup<bool>( "Data", "sim/time/paused" );
            ad_InReplay          = AddToGroup<bool>( "Data", "sim/time/is_in_replay" );
            ad_GearUp            = AddToGroup<bool>( "Data", "sim/aircraft/parts/acf_gear_deploy" );
            ad_Lat               = AddToGroup<double>( "Data", "sim/flightmodel/position/latitude" );
            ad_Lon               = AddToGroup<double>( "Data", "sim/flightmodel/position/longitude" );
            ad_Pitch             = AddToGroup<double>( "Data", "sim/flightmodel/position/theta" );
            ad_Bank              = AddToGroup<double>( "Data", "sim/flightmodel/position/phi" );
            ad_Heading           = AddToGroup<double>( "Data", "sim/flightmodel/position/psi" );
            ad_MagVar            = AddToGroup<double>( "Data", "sim/flightmodel/position/magnetic_variation" );
            ad_GForce            = AddToGroup<double>( "Data", "sim/flightmodel2/misc/gforce_normal" );
            ad_GroundAlt         = AddToGroup<double>( "Data", "sim/flightmodel/position/y_agl" );
            ad_PlaneAlt          = AddToGroup<double>( "Data", "sim/cockpit2/gauges/indicators/altitude_ft_pilot" );
            ad_GroundSpeed       = AddToGroup<double>( "Data", "sim/flightmodel/position/groundspeed" );
            ad_IAS               = AddToGroup<double>( "Data", "sim/flightmodel/position/indicated_airspeed" );
            ad_VertSpeed         = AddToGroup<double>( "Data", "sim/flightmodel/position/vh_ind_fpm" );
            ad_FuelWeight        = AddToGroup<double>( "Data", "sim/flightmodel/weight/m_fuel_total" );
            ad_ThrottlePos       = AddToGroup<double>( "Data", "sim/cockpit2/engine/actuators/throttle_beta_rev_ratio_all" );
            // If the reply carries an array for this name, ParseResponse keeps only element 0.
            ad_EngineN1          = AddToGroup<double>( "Data", "sim/flightmodel/engine/ENGN_N1_" );
            ad_EngineRPM         = AddToGroup<double>( "Data", "sim/cockpit2/engine/indicators/engine_speed_rpm" );

            // Rules are chosen by the aircraft title from the start request; FeatureOn reads them
            // on every data tick.
            ConfigMapper.ReadAndRegisterRules( startRequest.Title );
        }

        /// <summary>
        /// Extract data from all the relevant groups and populate an AcarsDataRequest object
        /// </summary>
        /// <returns></returns>
        public AcarsDataRequest CreateDataRequest() {
            // Fills the "Data" DRefs or throws SimClientError; on a throw no request is built and
            // the exception leaves this method.
            GetGroup( "Data" );
            AcarsDataRequest request;
            // Timer ticks may run on several threads, so building the request and updating
            // xpOnGround and previousDateTime happen one tick at a time per instance.
            lock ( this ) {
                // Unit work here: GroundAltitude is meters to feet (100 m gives 328.08),
                // ThrottlePct and N1_Percent scale a ratio to percent (0.755 gives 75.5), and
                // GearUp inverts the deploy flag (deploy 1.0 gives GearUp false). ParkBrake is
                // true if either the flag or a ratio above 0 is set, and Paused also covers
                // replay.
                request = new AcarsDataRequest {
                    DateTimeClient = DateTime.UtcNow,
                    IsFilled = true,
                    OnGround = ad_OnGround.Value,
                    ParkBrake = ( ad_ParkingBrake.Value || ad_ParkingBrakeRatio.Value > 0.0 ),
                    SimRate = ad_SimRate.Value,
                    SimGroundSpeed = ad_SimGroundSpeed.Value,
                    GearUp = !ad_GearUp.Value,
                    Paused = ad_Paused.Value || ad_InReplay.Value,
                    Replay = ad_InReplay.Value,
                    Latitude = Math.Round( ad_Lat.Value, 5 ),
                    Longitude = Math.Round( ad_Lon.Value, 5 ),
                    Pitch = Math.Round( ad_Pitch.Value, 2 ),
                    Bank = Math.Round( ad_Bank.Value, 2 ),
                    Heading = (int)Math.Round( ad_Heading.Value, 0 ),
                    MagVar = Math.Round( ad_MagVar.Value, 2 ),
                    ThrottlePct = Math.Round( ad_ThrottlePos.Value * 100.0, 2 ),
                    N1_Percent = Math.Round( ad_EngineN1.Value * 100.0, 2 ),
                    EngineRpm = Math.Round( ad_EngineRPM.Value, 2 ),
                    GroundAltitude = Math.Round( ad_GroundAlt.Value * 3.2808, 2 ),
                    PlaneAltitude = Math.Round( ad_PlaneAlt.Value, 2 ),
                    GroundSpeed = Math.Round( ad_GroundSpeed.Value * 1.94384, 2 ), // m/s -> knots
                    AirspeedIndicated = Math.Round( ad_IAS.Value, 2 ),
                    GForceDbl = ad_GForce.Value,
                    VerticalSpeed = (int)ad_VertSpeed.Value,
                    VerticalSpeedDbl = ad_VertSpeed.Value,
                    FuelQuantity = Math.Round( ad_FuelWeight.Value * 2.20462, 2 ), // kg -> lbs
                };

                // The day number counts from January 1 as day 1: a value of 32 with 3600 seconds
                // gives Feb 1 01:00 local time.
                var xplaneDateTime = new DateTime( currentYear, 1, 1 );
                xplaneDateTime = xplaneDateTime.AddDays( ad_localDateDays.Value - 1 );
                var dt = xplaneDateTime.AddSeconds( ad_localTimeSeconds.Value );
                // The time zone comes from the live data position, where the local time applies.
                var destTimeZone = GeoTimeZone.TimeZoneLookup.GetTimeZone(ad_Lat.Value,ad_Lon.Value).Result;
                // The lookup's Result is a zone id that TZConvert turns into a TimeZoneInfo, so
                // the sim's local clock becomes UTC for that position.
                var datetime = TimeZoneInfo.ConvertTimeToUtc( dt, TZConvert.GetTimeZoneInfo( destTimeZone ) );

                // The date was built in the old year, so it is moved forward one year and
                // currentYear is bumped for later ticks; e.g. previous 31 Dec then day 1 gives Jan
                // 1 of the next year.
                if ( previousDateTime.Month > 11 && datetime.Month == 1 ) {
                    datetime = datetime.AddYears( 1 );
                    currentYear++;
                }
                
                // Touchdown is the tick where the aircraft was airborne last time and is on the
                // ground now. Its vertical speed and G are captured then. Because xpOnGround
                // starts false, the first tick that reads on-ground also records them.
                if ( !xpOnGround && request.OnGround ) {
                    request.VerticalSpeedTouchdown  = request.VerticalSpeedDbl;
                    request.GForceTouchDown = request.GForceDbl;
                }
                xpOnGround = request.OnGround;
                // HandleDataTimer drops any request whose DateTime is still default.
                request.DateTime = datetime;
                previousDateTime = datetime;

                // Light states come from the ConfigMapper rules registered for this aircraft, not
                // from the grouped datarefs.
                request.NavigationLights = ConfigMapper.FeatureOn( AircraftFeature.Navigation );
                request.BeaconLights     = ConfigMapper.FeatureOn( AircraftFeature.Beacon );
                request.StrobeLights     = ConfigMapper.FeatureOn( AircraftFeature.Strobe );
                request.LandingLights    = ConfigMapper.FeatureOn( AircraftFeature.Landing );
                request.TaxiLights       = ConfigMapper.FeatureOn( AircraftFeature.Taxi );
                request.WingLights       = ConfigMapper.FeatureOn( AircraftFeature.Wing );
                request.LogoLight        = ConfigMapper.FeatureOn( AircraftFeature.Logo );
            }
            return request;
        }

        /*
         * Use a different groupname just in case we need to refresh mid-flight
         */
        public override void CreateStartRequest() {
            // The "Start" bytes exist from construction because the field initializers registered
            // that group.
            GetGroup( "Start" );
            AcarsStartRequest request;
            lock ( this ) {
                request = new AcarsStartRequest {
                    SimType = SimType.X_PLANE,
                    DateTimeClient = DateTime.UtcNow,

                    Title = as_Title.Value, // "Boeing 737-800"
                    Latitude = new FsLatitude( as_Lat.Value, true ),
                    Longitude = new FsLongitude( as_Lon.Value, true ),
                    Heading = as_Heading.Value,
                    OnGround = as_OnGround.Value,
                    ParkBrake = as_ParkingBrake.Value,
                    Paused = as_Paused.Value,
                    GearRetractable = true, // not 737

                    EngineCount = as_EngineCount.Value,
                    FlapsCount = as_FlapsCount.Value,
                    PropMaxRpm = Math.Round( as_PropRpmMax.Value, 0 ),
                };

                // override the DateTime we read in initial flight load (DateTimeClient), and use the one off the aircraft
                var jan1 = new DateTime( currentYear, 1, 1 );
                // Same day-number trace as the data path: the value minus one is added as days
                // from January 1 of currentYear, then the seconds.
                jan1 = jan1.AddDays( as_localDateDays.Value - 1 );
                var dt = jan1.AddSeconds( as_localTimeSeconds.Value );
                var destTimeZone = GeoTimeZone.TimeZoneLookup.GetTimeZone(as_Lat.Value,as_Lon.Value).Result;
                var datetime = TimeZoneInfo.ConvertTimeToUtc( dt, TZConvert.GetTimeZoneInfo( destTimeZone ) );
                request.DateTime = datetime;
                // Seeds previousDateTime so the first data tick can detect a year wrap relative to
                // the start time.
                previousDateTime = datetime;

                // Codes 4 and 5, 6 and 7, and 2 and 8 share a result; any unlisted code, e.g. 3,
                // gets Turboprop.
                switch ( as_EngineType.Value ) {
                    case 0: // piston
                        request.EngineType = AcarsLib.Enums.EngineType.Piston;
                        break;
                    case 1: // jet
                        request.EngineType = AcarsLib.Enums.EngineType.Jet;
                        break;
                    case 4: // turboprop
                    case 5:
                        request.EngineType = AcarsLib.Enums.EngineType.Turboprop;
                        break;
                    case 6: //propellor
                    case 7:
                        request.EngineType = AcarsLib.Enums.EngineType.Propellor;
                        break;
                    case 2: // helo
                    case 8:
                        request.EngineType = AcarsLib.Enums.EngineType.Helo;
                        break;
                    default:
                        request.EngineType = AcarsLib.Enums.EngineType.Turboprop;
                        break;
                }
            }

            // The result goes to StartRequest subscribers rather than back to the caller.
            Events.GetEvent<StartRequest>().Publish( request );
        }

        /// <summary>
        /// Reports _connected, which the socket error paths clear.
        /// </summary>
        public bool Connected { get { return _connected; } }
        
        #region Constructor
        
        /// <summary>
        /// The timer is created but not started; Start begins polling.
        /// </summary>
        public XPlaneClient( IEventAggregator events ) : base( events ) {
            ConfigMapper = new ConfigMapper.ConfigMapper( SimType.X_PLANE );
            DataTimer    = new Timer();
            DataTimer.Elapsed += HandleDataTimer;
            // Starts at the medium rate; later ControllerChangeDataRate events call SetDataRate
            // with a new interval.
            SetDataRate( DataInterval.RATE_MED );
            
            events.GetEvent<ControllerChangeDataRate>().Subscribe( SetDataRate );
        }

        public void SetDataRate( DataInterval interval ) {
            DataTimer.Interval = DataRates.GetDataRate( interval );
        }
        #endregion

        public void HandleDataTimer( object sender, ElapsedEventArgs e ) {
            var acarsData = CreateDataRequest();
            // A null request or one without a sim time is not published.
            if ( acarsData == null || acarsData.DateTime == default ) return;
            // Subscribers receive a deep copy rather than the object built here.
            var message = Force.DeepCloner.DeepClonerExtensions.DeepClone( acarsData );
            DataPublisher.Publish( message );
        }

        #region SimClient Methods

        public override bool Connect( string address = "", bool enableRetry = false ) {
            _ipAddress = address ?? IPAddress.Loopback.ToString();
            if ( string.IsNullOrEmpty( _ipAddress ) ) _ipAddress = "127.0.0.1";
            SocketLogger.Info( $"Connecting to {_ipAddress}:{_xpconnectPort}" );
            _socket = new UdpClient();
            // Without a receive timeout a plugin that never answers blocks the read forever.
            _socket.Client.ReceiveTimeout = 500;
            // For UDP this only fixes the default remote endpoint, which lets Send and Receive run
            // without an address; no packet is exchanged yet.
            _socket.Connect( _ipAddress, _xpconnectPort );
            // Failures show up as exceptions from the UdpClient calls rather than as a false
            // result.
            return _socket != null;
        }

        public override void Start() {
            // Does not connect; the first GetGroup reaches SendUdp, which connects when _socket is
            // null.
            DataTimer.Start();
        }

        public override void Stop() {
            DataTimer.Stop();
            // A later send sees the null socket and connects again through SendUdp.
            _socket = null;
        }
        
        /// <summary>
        /// X-Plane is polled over UDP, so there is no pushed message to receive.
        /// </summary>
        public override void ReceiveSimConnectMessage() {}

        #endregion

        #region Private Methods

        /*
         * Used for logging
         */
        public static void DebugToHex( byte[] ba ) {
            // Logs the buffer twice, as base64 and as lowercase hex with two characters per byte.
            var hex = new System.Text.StringBuilder( ba.Length * 2 );
            foreach ( var b in ba )
                hex.AppendFormat( "{0:x2}", b );
            SocketLogger.Info( "base64=" + Convert.ToBase64String( ba ) );
            SocketLogger.Info( "hex=" + hex );
        }

        /*
         * Request a group of Datarefs by group name
         * @param the name of the group, set by `AddToGroup`
         */
        private void GetGroup( string name ) {
            // SocketLock is static, so only one send-and-receive pair runs at a time across all
            // instances, and each reply is read by the thread that asked for it.
            lock ( SocketLock ) {
                // Throws KeyNotFoundException if the group was never registered or was cleared and
                // not rebuilt.
                var buffer = DRefGroup.GroupBytes[name];
                SendUdp( buffer );

                try {
                    // Blocks until a reply arrives, the receive times out or a socket error is
                    // thrown, and records the sender in _connectEndpoint.
                    var buf = _socket.Receive( ref _connectEndpoint );
                    // Values are written into the shared DRefs before the lock is released.
                    ParseResponse( name, buf );
                }
                catch ( SocketException ) {
                    /*
                     * We've seen SocketError.TimedOut and SocketError.ConnectionRefused here.
                     * Connection refused means XPlane closed our connection. Since the setting it up
                     * is slow, clearly the user wants us to give up and try again.
                     * The socket is dropped so the next SendUdp recreates it, and the caller gets
                     * the error instead of building a request from the old values.
                     */
                    _connected = false;
                    _socket.Close();
                    _socket = null;
                    throw new SimClientError( "Sim client disconnected or in menu" );
                }
            }
        }

        /// <summary>
        /// Runs to the end before GetGroup returns, so the values are filled in when the caller
        /// reads them. The static semaphore lets only one parse run at a time across all
        /// instances.
        /// </summary>
        private static void ParseResponse( string name, byte[] buffer ) {
            try {
                ThreadLock.Wait();
                // create fbs DataReply object
                var response = DataReply.GetRootAsDataReply( new ByteBuffer( buffer ) );
                // Reply entries are matched to DRefs by name, not by Index.
                var drefsFrom     = DRefGroup.Groups[name];
                /*
                 * This copies the Dictionary of Datarefs then fills their values in.
                 * It's probably silly to copy them all back - we should be able to streamline
                 * how the values are set.
                 */
                for ( var i = 0; i < response.DatarefsLength; i++ ) {
                    var thisDref = response.Datarefs( i ).Value;
                    // The first name not in the group stops the loop, so later entries keep their
                    // previous values.
                    if ( !drefsFrom.ContainsKey( thisDref.Name ) ) break;
                    var dr       = drefsFrom[thisDref.Name];
                    // different values returned for different datatypes
                    switch ( thisDref.Type ) {
                        // A NONE entry leaves the value and hasValue unchanged.
                        case ValueType.NONE:
                            continue;
                        case ValueType.INT:
                            // Integers pass through the float overload, so values above 2^24 lose
                            // precision: 16777217 is stored as 16777216.
                            dr.SetValue( thisDref.ValInt );
                            continue;
                        case ValueType.FLOAT:
                            dr.SetValue( thisDref.ValFloat );
                            continue;
                        case ValueType.DOUBLE:
                            // Narrowed to float, which keeps about seven significant digits.
                            dr.SetValue( (float)thisDref.ValDouble );
                            continue;
                        case ValueType.FLOAT_ARRAY:
                            // Only the first array element is kept.
                            dr.SetValue( thisDref.ValFloatArray( 0 ) );
                            continue;
                        case ValueType.INT_ARRAY:
                            dr.SetValue( thisDref.ValIntArray( 0 ) );
                            continue;
                        case ValueType.STRING:
                            dr.SetValue( thisDref.ValString );
                            continue;
                    }
                }
            }
            finally {
                ThreadLock.Release();
            }
        }

        private void SendUdp( byte[] message ) {
            // this can happen when connection loss causes a different thread to try connecting
            // hopefully we should ignore the Exception below and just try again
            if ( _socket == null ) Connect();
            // Nothing is sent, so the caller's Receive waits out its 500 ms timeout and GetGroup
            // throws SimClientError.
            if ( message.Length == 0 ) {
                SocketLogger.Error( "Message is 0 length" );
                return;
            }
            try {
                // Uses the default endpoint set by Connect.
                _socket.Send( message, message.Length );
            }
            catch ( SocketException ) {
                /*
                 * We've seen SocketError.NotConnected here, no idea why.
                 * Given it's a fake-connection, not sure why this would ever happen though.
                 * Just in case, let's reconnect the _socket.
                 */
                _connected = false;
                // This message is not sent again after reconnecting, so GetGroup's Receive waits
                // for a reply until its timeout.
                Connect();
                /*
                 * I've seen a SocketError.AddressAlreadyInUse in the wild.
                 * Not sure why this would happen.
                 */
            }
            catch ( Exception e ) {
                /*
                 * This happens when we try to send a DataReques or StartRequest and XPlane is not
                 * running with the XPConnect plugin loaded.
                 */
                _connected = false;
                SocketLogger.Error( e.Message );
                // Non-socket failures are logged and rethrown as SimClientError, which leaves
                // GetGroup before any receive.
                throw new SimClientError( "Error sending to XPlane - ensure XPlaneConnect is installed and running" );
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Static, so the field initializers can call it before the constructor body runs.
        /// </summary>
        private static DRef<T> AddToGroup<T>( string groupName, string drefStr ) {
            return DRefGroup.AddToGroup<T>( groupName, drefStr );
        }
        #endregion
    }
}
