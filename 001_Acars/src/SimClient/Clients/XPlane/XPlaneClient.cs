/*
 * Talks to an X-Plane plugin over UDP. Connect sends a version query and checks the reply. Each
 * poll then sends a group's prepared packet, parses the FlatBuffers reply into the shared DRef
 * objects and reads them back into an AcarsDataRequest or AcarsStartRequest. The "Start" group is
 * filled by field initialisers at construction, and the "Data" group by RegisterDataStreams, which
 * must run before the first data poll. A static lock covers each send-and-receive exchange and the
 * reading of data values. Simulator day, local seconds, position and zulu seconds are combined
 * into a UTC timestamp.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Acars.Messages;
using AcarsLib.Enums;
using AcarsLib.Utils;
using Force.DeepCloner;
using FSUIPC;
using GeoTimeZone;
using NLog;
using Prism.Events;
using TimeZoneConverter;
using ValueType = Acars.Messages.ValueType;

namespace Acars.SimClient.Clients.XPlane;

public class XPlaneClient : AbstractSimClient {
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Shared by all instances: the year the day counter is added to, incremented by GetDateTime
    /// when the date passes from December to January.
    /// </summary>
    private static int _currentYear = DateTime.UtcNow.Year;
    /// <summary>
    /// Lets only one ParseResponse write into the DRef objects at a time.
    /// </summary>
    private static readonly SemaphoreSlim ThreadLock = new(1, 1);
    /// <summary>
    /// Static, so every instance shares it; GetGroup, CreateDataRequest, Connect and CreateSocket
    /// all take it.
    /// </summary>
    private static readonly object Lock = new();

    // various DREFs
    private DRef<int> _adLocalDateDays;
    private DRef<int> _adZuluTimeSeconds;
    private DRef<int> _adLocalTimeSeconds;
    private DRef<bool> _adOnGround;
    private DRef<bool> _adParkingBrake;
    private DRef<double> _adParkingBrakeRatio;
    private DRef<int> _adSimRate;
    private DRef<int> _adSimGroundSpeed;
    private DRef<bool> _adPaused;
    private DRef<bool> _adInReplay;
    private DRef<float[]> _adGearUp;
    private DRef<float[]> _adGearDeployRatio;
    private DRef<double> _adLat;
    private DRef<double> _adLon;
    private DRef<double> _adPitch;
    private DRef<double> _adBank;
    private DRef<double> _adGForce;
    private DRef<double> _adHeading;
    private DRef<double> _adMagVar;
    private DRef<double> _adGroundAlt;
    private DRef<double> _adPlaneAlt;
    private DRef<double> _adGroundSpeed;
    private DRef<double> _adIas;
    private DRef<double> _adVertSpeed;
    private DRef<int> _adFlapDetents;
    private DRef<double> _adFlapRqst;
    private DRef<double> _adTotalWeight;
    private DRef<double> _adPayloadWeight;
    private DRef<double> _adFuelWeight;
    private DRef<double> _adThrottlePos;
    private DRef<int> _adEngineCount;
    private DRef<float[]> _adEngineN2;
    private DRef<float[]> _adEngineFuelFlow;

    /// <summary>
    /// Timestamp of the last start or data request, compared by GetDateTime to detect the year
    /// wrap.
    /// </summary>
    private DateTime _previousDateTime;

    /// <summary>
    /// UDP port that every socket is connected to, at _ipAddress.
    /// </summary>
    private const int _acarsConnectPort = 49100;
    private UdpClient? _socket;
    private bool _connected;
    private AcarsDataRequest? _previousRequest;
    private bool _gotRemoteVersion;

    /// <summary>
    /// Field initialisers register the "Start" group when the client is built; because groups are
    /// static, a second client gets these same objects back.
    /// </summary>
    private readonly DRef<string> _asTitle = AddToGroup<string>("Start", "sim/aircraft/view/acf_descrip");
    private readonly DRef<int> _asLocalDateDays = AddToGroup<int>("Start", "sim/time/local_date_days");
    private readonly DRef<int> _asZuluTimeSeconds = AddToGroup<int>("Start", "sim/time/zulu_time_sec");
    private readonly DRef<int> _asLocalTimeSeconds = AddToGroup<int>("Start", "sim/time/local_time_sec");
    private readonly DRef<double> _asLat = AddToGroup<double>("Start", "sim/flightmodel/position/latitude");
    private readonly DRef<double> _asLon = AddToGroup<double>("Start", "sim/flightmodel/position/longitude");
    /// <summary>
    /// Read as int, so the compass value is rounded to whole degrees before the heading math: 89.6
    /// becomes 90.
    /// </summary>
    private readonly DRef<int> _asHeading = AddToGroup<int>("Start", "sim/cockpit/misc/compass_indicated");
    private readonly DRef<double> _asMagVar = AddToGroup<double>("Start", "sim/flightmodel/position/magnetic_variation");
    private readonly DRef<bool> _asOnGround = AddToGroup<bool>("Start", "sim/flightmodel/failures/onground_any");
    private readonly DRef<bool> _asParkingBrake = AddToGroup<bool>("Start", "sim/flightmodel/controls/parkbrake");
    private readonly DRef<bool> _asPaused = AddToGroup<bool>("Start", "sim/time/paused");
    private readonly DRef<bool> _asIsHelicopter = AddToGroup<bool>("Start", "sim/aircraft2/metadata/is_helicopter");

    /// <summary>
    /// Overwritten by each Receive with the address the reply came from.
    /// </summary>
    private IPEndPoint _connectEndpoint = new(IPAddress.Any, 0);

    /// <summary>
    /// Default target; Connect replaces it with any non-empty address passed in.
    /// </summary>
    private string _ipAddress = IPAddress.Loopback.ToString();

    public XPlaneClient(IEventAggregator events): base(events) {
    }

    public override void RegisterDataStreams(AcarsStartRequest startRequest) {
        // Clearing first drops the old entries and packet, so each call rebuilds the "Data"
        // request from scratch.
        DRefGroup.ClearAllInGroup("Data");
        // ConfigMap must already be set through SetConfigMapper, or this line throws.
        ConfigMap.ClearAllFeatures();
        _adLocalDateDays = AddToGroup<int>("Data", "sim/time/local_date_days");
        _adZuluTimeSeconds = AddToGroup<int>("Data", "sim/time/zulu_time_sec");
        _adLocalTimeSeconds = AddToGroup<int>("Data", "sim/time/local_time_sec");
        _adOnGround = AddToGroup<bool>("Data", "sim/flightmodel/failures/onground_any");
        _adParkingBrake = AddToGroup<bool>("Data", "sim/flightmodel/controls/parkbrake");
        _adParkingBrakeRatio = AddToGroup<double>("Data", "sim/cockpit2/controls/parking_brake_ratio");
        _adSimRate = AddToGroup<int>("Data", "sim/time/sim_speed");
        _adSimGroundSpeed = AddToGroup<int>("Data", "sim/time/ground_speed");
        _adPaused = AddToGroup<bool>("Data", "sim/time/paused");
        _adInReplay = AddToGroup<bool>("Data", "sim/time/is_in_replay");
        _adGearUp = AddToGroup<float[]>("Data", "sim/aircraft/parts/acf_gear_deploy");
        _adGearDeployRatio = AddToGroup<float[]>("Data", "sim/flightmodel2/gear/deploy_ratio");
        _adLat = AddToGroup<double>("Data", "sim/flightmodel/position/latitude");
        _adLon = AddToGroup<double>("Data", "sim/flightmodel/position/longitude");
        _adPitch = AddToGroup<double>("Data", "sim/flightmodel/position/theta");
        _adBank = AddToGroup<double>("Data", "sim/flightmodel/position/phi");
        _adHeading = AddToGroup<double>("Data", "sim/flightmodel/position/psi");
        _adMagVar = AddToGroup<double>("Data", "sim/flightmodel/position/magnetic_variation");
        _adGForce = AddToGroup<double>("Data", "sim/flightmodel2/misc/gforce_normal");
        _adGroundAlt = AddToGroup<double>("Data", "sim/flightmodel/position/y_agl");
        _adPlaneAlt = AddToGroup<double>("Data", "sim/cockpit2/gauges/indicators/altitude_ft_pilot");
        _adGroundSpeed = AddToGroup<double>("Data", "sim/flightmodel/position/groundspeed");
        _adIas = AddToGroup<double>("Data", "sim/flightmodel/position/indicated_airspeed");
        _adVertSpeed = AddToGroup<double>("Data", "sim/flightmodel/position/vh_ind_fpm");
        _adFlapDetents = AddToGroup<int>("Data", "sim/aircraft/controls/acf_flap_detents");
        _adFlapRqst = AddToGroup<double>("Data", "sim/flightmodel/controls/flaprqst");
        _adTotalWeight = AddToGroup<double>("Data", "sim/flightmodel/weight/m_total");
        _adPayloadWeight = AddToGroup<double>("Data", "sim/flightmodel/weight/m_fixed");
        _adFuelWeight = AddToGroup<double>("Data", "sim/flightmodel/weight/m_fuel_total");
        _adThrottlePos = AddToGroup<double>("Data", "sim/cockpit2/engine/actuators/throttle_beta_rev_ratio_all");
        _adEngineCount = AddToGroup<int>("Data", "sim/aircraft/engine/acf_num_engines");
        _adEngineN2 = AddToGroup<float[]>("Data", "sim/flightmodel/engine/ENGN_N2_");
        _adEngineFuelFlow = AddToGroup<float[]>("Data", "sim/flightmodel/engine/ENGN_FF_");

        ConfigMap.ReadAllRules(startRequest.Title);
        ConfigMap.RegisterAllFeatures();
    }

    public override AcarsDataRequest CreateDataRequest() {
        // Updates the DRef values before the lock below reads them. GetGroup parses under the
        // same lock, so an overlapping tick cannot change the values halfway through this read.
        GetGroup("Data");
        AcarsDataRequest adr;
        lock (Lock) {
            // GetDateTime compares against the previous timestamp, so it must run before that is
            // overwritten on the next line.
            var dt = GetDateTime();
            _previousDateTime = dt;
            var hdg = GeometryUtils.NormalizeHeading(_adHeading.Value);
            // Magnetic is true plus variation: true 90 with variation -5 gives 85, the inverse of
            // the start request's conversion.
            var magHdg = GeometryUtils.NormalizeHeading(hdg + _adMagVar.Value);

            // Positions keep five decimals, other readings two. Ground altitude is scaled by
            // 3.2808, ground speed by 1.94384 and the three weights by 2.20462 before rounding.
            // The park brake counts as set if either the flag or the ratio shows it, and replay
            // also counts as paused.
            adr = new AcarsDataRequest {
                                           IsFilled = true,
                                           DateTime = dt,
                                           DateTimeClient = DateTime.UtcNow,
                                           OnGround = _adOnGround.Value,
                                           ParkBrake = _adParkingBrake.Value || _adParkingBrakeRatio.Value > 0,
                                           SimRateDbl = _adSimRate.Value,
                                           SimGroundSpeed = _adSimGroundSpeed.Value,
                                           Paused = _adPaused.Value || _adInReplay.Value,
                                           Replay = _adInReplay.Value,
                                           Latitude = Math.Round(_adLat.Value, 5),
                                           Longitude = Math.Round(_adLon.Value, 5),
                                           Heading = hdg,
                                           HeadingMagnetic = magHdg,
                                           MagVar = Math.Round(_adMagVar.Value, 2),
                                           Pitch = Math.Round(_adPitch.Value, 2),
                                           Bank = Math.Round(_adBank.Value, 2),
                                           GroundAltitude = Math.Round(_adGroundAlt.Value * 3.2808, 2),
                                           PlaneAltitude = Math.Round(_adPlaneAlt.Value, 2),
                                           GroundSpeed = Math.Round(_adGroundSpeed.Value * 1.94384, 2),
                                           AirspeedIndicated = Math.Round(_adIas.Value, 2),
                                           GForceDbl = Math.Round(_adGForce.Value, 2),
                                           VerticalSpeedDbl = Math.Round(_adVertSpeed.Value, 2),
                                           TotalWeight = Math.Round(_adTotalWeight.Value * 2.20462, 2),
                                           PayloadWeight = Math.Round(_adPayloadWeight.Value * 2.20462, 2),
                                           FuelQuantity = Math.Round(_adFuelWeight.Value * 2.20462, 2),
                                           Flaps = GetFlapsDetent(),
                                       };
            // Only the first element decides, after rounding: 0.6 reads as 1, so the gear is down,
            // while 0.4 reads as 0, so it is up. An empty or missing array leaves GearUp unset.
            if (_adGearUp.Value != null && _adGearUp.Value.Length > 0)
                adr.GearUp = Math.Round(_adGearUp.Value[0], 0) != 1;

            // Negative readings are clamped so that airspeed and ground speed are never below
            // zero.
            if (adr.AirspeedIndicated < 0) {
                adr.AirspeedIndicated = 0;
            }

            if (adr.GroundSpeed < 0) {
                adr.GroundSpeed = 0;
            }

            if (_previousRequest == null)
                _previousRequest = adr;

            // Touchdown fields copy the current readings on every sample.
            adr.VerticalSpeedTouchdown = adr.VerticalSpeedDbl;
            adr.GForceTouchDown = adr.GForceDbl;

            // Engines
            adr.EngineCount = Convert.ToInt16(_adEngineCount.Value);
            // Arrays are sized to the engine count, but only the first four slots are filled; a
            // fifth or later engine stays at 0.
            adr.EngineN2Percent = new float[adr.EngineCount];
            adr.EngineFuelFlow = new float[adr.EngineCount];
            if (adr.EngineCount >= 1) {
                adr.EngineN2Percent[0] = Convert.ToSingle(Math.Round(_adEngineN2.Value[0], 2));
                adr.EngineFuelFlow[0] = GetFuelFlowRate(_adEngineFuelFlow.Value[0]);
            }

            if (adr.EngineCount >= 2) {
                adr.EngineN2Percent[1] = Convert.ToSingle(Math.Round(_adEngineN2.Value[1], 2));
                adr.EngineFuelFlow[1] = GetFuelFlowRate(_adEngineFuelFlow.Value[1]);
            }

            if (adr.EngineCount >= 3) {
                adr.EngineN2Percent[2] = Convert.ToSingle(Math.Round(_adEngineN2.Value[2], 2));
                adr.EngineFuelFlow[2] = GetFuelFlowRate(_adEngineFuelFlow.Value[2]);
            }

            if (adr.EngineCount >= 4) {
                adr.EngineN2Percent[3] = Convert.ToSingle(Math.Round(_adEngineN2.Value[3], 2));
                adr.EngineFuelFlow[3] = GetFuelFlowRate(_adEngineFuelFlow.Value[3]);
            }


            // Features
            adr.NavigationLights = AircraftFeatures.IsFeatureOn(AircraftFeature.NAV);
            // AircraftFeatures must be assigned by this point, since every light flag comes from
            // its IsFeatureOn answer.
            adr.BeaconLights = AircraftFeatures.IsFeatureOn(AircraftFeature.BEACON);
            adr.StrobeLights = AircraftFeatures.IsFeatureOn(AircraftFeature.STROBE);
            adr.LandingLights = AircraftFeatures.IsFeatureOn(AircraftFeature.LANDING);
            adr.TaxiLights = AircraftFeatures.IsFeatureOn(AircraftFeature.TAXI);
            adr.WingLights = AircraftFeatures.IsFeatureOn(AircraftFeature.WING);
            adr.LogoLight = AircraftFeatures.IsFeatureOn(AircraftFeature.LOGO);
        }

        return adr;
    }

    /// <summary>
    /// Scales by 2.20462 and by 3600, then rounds to two places: 0.5 becomes 3968.32.
    /// </summary>
    private float GetFuelFlowRate(float value) => Convert.ToSingle(Math.Round(value * 2.20462 * 60 * 60, 2));


    /**
     * Get date and time for current aircraft position
     */
    private DateTime GetDateTime() {
        // Local time is 1 January of _currentYear plus the day counter and local seconds: 31 days
        // and 3600 seconds give 1 February 01:00.
        var date = new DateTime(_currentYear, 1, 1);
        date = date.AddDays(_adLocalDateDays.Value);
        var localDateTime = date.AddSeconds(_adLocalTimeSeconds.Value);
        // The zone is looked up at the aircraft's current position, where the local time applies.
        var timeZone = TimeZoneLookup.GetTimeZone(_adLat.Value, _adLon.Value).Result;
        // ConvertTimeToUtc treats the unspecified-kind local time as belonging to that zone and
        // throws for a time the zone skips. That exception reaches HandleDataTimer, which reports
        // it as a SimClientError.
        var utcDateTime = TimeZoneInfo.ConvertTimeToUtc(localDateTime, TZConvert.GetTimeZoneInfo(timeZone));

        // Only the UTC calendar date is kept, and the time of day comes from the zulu seconds. For
        // example, local 01:00 on 2 March in a UTC+2 zone gives 1 March, and 82800 zulu seconds
        // then yield 1 March 23:00 UTC.
        date = new DateTime(utcDateTime.Year, utcDateTime.Month, utcDateTime.Day);
        var dt = DateTime.SpecifyKind(date.AddSeconds(_adZuluTimeSeconds.Value), DateTimeKind.Utc);

        // A step from December to January means the day counter wrapped, so a year is added here
        // and to all later calls; the default starting value is January, so no wrap is seen at
        // first.
        if (_previousDateTime.Month == 12 && dt.Month == 1) {
            dt = dt.AddYears(1);
            _currentYear++;
        }

        return dt;
    }

    private int GetFlapsDetent() {
        var exponent = -1.0;
        // The increment is one over the detent count, so the result is the request ratio times the
        // count: 4 detents and 0.5 give 2. With 0 detents the increment is infinite and the result
        // is 0. Halves round to even, so 0.125 with 4 detents gives 0.
        var flapsIncrement = Math.Pow(_adFlapDetents.Value, exponent);
        return (int)Math.Round(_adFlapRqst.Value / flapsIncrement);
    }

    public override void CreateStartRequest() {
        // Refreshes the "Start" group before its values are read below.
        GetGroup("Start");
        AcarsStartRequest asr;
        lock (this) {
            // The compass gives the magnetic heading; true is magnetic minus the variation.
            var magHdg = GeometryUtils.NormalizeHeading(_asHeading.Value);
            var hdg = GeometryUtils.NormalizeHeading(magHdg - _asMagVar.Value);


            asr = new AcarsStartRequest {
                                            SimType = SimType.XPLANE,
                                            DateTimeClient = DateTime.UtcNow,
                                            Title = _asTitle.Value,
                                            Latitude = new FsLatitude(_asLat.Value, true),
                                            Longitude = new FsLongitude(_asLon.Value, true),
                                            Heading = hdg,
                                            HeadingMagnetic = magHdg,
                                            OnGround = _asOnGround.Value,
                                            ParkBrake = _asParkingBrake.Value,
                                            Paused = _asPaused.Value,
                                            GearRetractable = true,
                                        };


            // Uses the same local-to-UTC derivation as GetDateTime, without the year-wrap check;
            // the result seeds _previousDateTime for the first data request.
            var date = new DateTime(_currentYear, 1, 1);
            date = date.AddDays(_asLocalDateDays.Value);
            var localDateTime = date.AddSeconds(_asLocalTimeSeconds.Value);
            var timeZone = TimeZoneLookup.GetTimeZone(_asLat.Value, _asLon.Value).Result;
            var utcDateTime = TimeZoneInfo.ConvertTimeToUtc(localDateTime, TZConvert.GetTimeZoneInfo(timeZone));

            date = new DateTime(utcDateTime.Year, utcDateTime.Month, utcDateTime.Day);
            var dateTime = DateTime.SpecifyKind(date.AddSeconds(_asZuluTimeSeconds.Value), DateTimeKind.Utc);

            asr.DateTime = dateTime;
            _previousDateTime = dateTime;

            // Engine type is always Jet; only the helicopter flag changes the aircraft type.
            asr.EngineType = EngineType.Jet;
            asr.AircraftType = AircraftType.Default;

            if (_asIsHelicopter.Value) {
                asr.AircraftType = AircraftType.Helicopter;
            }
        }

        // trigger an event so everybody is aware of the new start request
        Events.GetEvent<Acars.Events.StartRequest>().Publish(asr);
    }

    public bool Connected => _connected;

    public override bool Connect(string address = "", bool enableRetry = false) {
        // An explicit address is kept for later reconnects; an empty one keeps the previous
        // address, with loopback text as the last fallback.
        if (!string.IsNullOrEmpty(address)) {
            _ipAddress = address;
        }

        if (string.IsNullOrEmpty(_ipAddress)) {
            _ipAddress = "127.0.0.1";
        }

        // An existing socket is reused, so a new address only applies after Stop has closed the
        // old socket.
        CreateSocket(address);

        lock (Lock) {
            // Send version request to ACARSPlugin and wait until a reply is received
            var bytes = Encoding.ASCII.GetBytes("VERS");
            try {
                // UDP has no handshake, so only the reply below shows that the plugin is there.
                _socket.Send(bytes, bytes.Length);
            } catch (Exception) {
                throw new SimClientError("Error sending to XPlane - ensure ACARSConnect is installed and running");
            }

            byte[] remoteData;
            try {
                // Receive waits at most the 500 ms receive timeout set in CreateSocket, then
                // throws, which is reported as a connection failure.
                remoteData = _socket.Receive(ref _connectEndpoint);
            } catch (Exception) {
                throw new SimClientError(
                    "Could not connect to AcarsConnect, make sure it's installed and up to date");
            }

            var gotVersion = Encoding.Default.GetString(remoteData);
            // Any reply text that differs from the configured version string, compared exactly,
            // fails the connection.
            if (gotVersion != Configuration.Values.Sim.XPlane.PluginVersion)
                throw new SimClientError(
                    $"AcarsConnect version is {gotVersion}, {Configuration.Values.Sim.XPlane.PluginVersion} required, please update by going to settings and selecting 'Copy Plugin to X-Plane'");

            _connected = true;
            _gotRemoteVersion = true;
            return true;
        }
    }

    private void CreateSocket(string address = "") {
        if (_socket != null) {
            return;
        }

        lock (Lock) {
            _socket = new UdpClient();
            // Sends give up after 100 ms and receives after 500 ms, so a missing plugin surfaces
            // as an exception rather than a hang.
            _socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 100);
            _socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 500);
            _socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, true);

            // Connect on a UdpClient only fixes the default remote end for Send and Receive; it
            // sends nothing.
            _socket.Connect(_ipAddress, _acarsConnectPort);

            if (_socket == null) {
                throw new SimClientError("Error connecting to X-Plane, err=null socket");
            }
        }
    }

    private void CloseSocket() {
        if (_socket == null)
            return;
        try {
            // Close errors are ignored; the field is cleared either way, so the next poll or send
            // builds a new socket.
            _socket.Close();
        } catch (Exception) {
        }

        _socket = null;
    }

    public override void Start() {
    }

    public override void Stop() {
        CloseSocket();
    }

    public override void ReceiveSimConnectMessage() {
    }

    public override AcarsDataRequest? HandleDataTimer() {
        // A socket closed by Stop is recreated here without a version check.
        if (_socket == null) {
            CreateSocket("");
        }

        AcarsDataRequest acarsData;
        // Any failure while sending, receiving or building the request marks the client
        // disconnected and is rethrown as a SimClientError with the same message.
        try {
            acarsData = CreateDataRequest();
        } catch (Exception e) {
            _connected = false;
            throw new SimClientError(e.Message);
        }

        // A default timestamp means no usable date was built, so the sample is rejected.
        if (acarsData == null || acarsData.DateTime == default) {
            throw new SimClientError("Read unknown data");
        }

        _connected = true;
        // The caller gets an independent deep copy of the request.
        return acarsData.DeepClone();
    }

    /// <summary>
    /// Logs the bytes twice: as base64, and as lowercase hex with two digits per byte.
    /// </summary>
    public static void DebugToHex(byte[] ba) {
        StringBuilder hex = new StringBuilder(ba.Length * 2);
        foreach (byte b in ba) {
            hex.AppendFormat("{0:x2}", b);
        }

        Log.Info("base64=" + Convert.ToBase64String(ba));
        Log.Info("hex=" + hex);
    }

    private void GetGroup(string name) {
        lock (Lock) {
            // The group's packet must exist; the indexer throws for a group that was never filled
            // or was just cleared.
            var bytes = DRefGroup.GroupBytes[name];
            SendUdp(bytes);

            byte[] data;
            try {
                data = _socket.Receive(ref _connectEndpoint);
            } catch (SocketException e) {
                _connected = false;
                throw new SimClientError("Sim client disconnected or in menu");
            }

            _connected = true;

            // A reply equal to the plugin version string is not parsed as data, so the DRef values
            // stay as they were.
            if (Encoding.ASCII.GetString(data).Equals(Configuration.Values.Sim.XPlane.PluginVersion)) {
                return;
            }

            ParseResponse(name, data);
        }
    }

    private void SendUdp(byte[] message) {
        // With no socket, Connect runs the full version exchange first; monitor locks are
        // re-entrant, so doing this inside GetGroup's lock does not deadlock.
        if (_socket == null) {
            Connect();
        }

        // An empty packet is logged and not sent.
        if (message.Length == 0) {
            Log.Error("Message is 0 length");
            return;
        }

        try {
            _socket.Send(message, message.Length);
        } catch (SocketException e) {
            _connected = false;
            throw new SimClientError("Error sending to XPlane - ensure XPlaneConnect is installed and running");
        }
    }

    /**
     * Parse response from a GETD request on a group
     */
    private async Task ParseResponse(string name, byte[] buffer) {
        try {
            await ThreadLock.WaitAsync();
            var reply = DataReply.GetRootAsDataReply(new FlatBuffers.ByteBuffer(buffer));
            var group = DRefGroup.Groups[name];
            // A malformed buffer can throw when its length is read; such a reply is dropped and
            // the earlier values stay.
            try {
                // check that there are datarefs left to read
                if (reply.DatarefsLength == 0) {
                    return;
                }
            } catch (Exception) {
                // thrown if InvalidOffsetException
                return;
            }

            for (var i = 0; i < reply.DatarefsLength; i++) {
                var dataref = reply.Datarefs(i).Value;

                // Check for existence. We are looping through all aircraft values continuously
                if (!group.ContainsKey(dataref.Name)) {
                    // Reading stops at the first name not in the group, so later entries in the
                    // same reply are ignored.
                    break;
                }

                var dr = group[dataref.Name];
                switch (dataref.Type) {
                // NONE leaves the previous value in place.
                case ValueType.NONE:
                    break;
                case ValueType.INT:
                    dr.SetValue(dataref.ValInt);
                    break;
                case ValueType.FLOAT:
                    dr.SetValue(dataref.ValFloat);
                    break;
                case ValueType.DOUBLE:
                    // Doubles are stored narrowed to float; DRef<double>.Value widens them again,
                    // so precision beyond float is lost.
                    dr.SetValue((float)dataref.ValDouble);
                    break;
                case ValueType.FLOAT_ARRAY:
                    dr.SetValue(dataref.GetValFloatArrayArray());
                    break;
                case ValueType.INT_ARRAY:
                    dr.SetValue(dataref.GetValIntArrayArray());
                    break;
                case ValueType.STRING:
                    dr.SetValue(dataref.ValString);
                    break;
                }
            }
        } finally {
            ThreadLock.Release();
        }
    }

    //*********************************************
    // Internal Helpers
    //*********************************************

    //*********************
    //* Data Group helpers
    //*********************
    private static DRef<T> AddToGroup<T>(string groupName, string drefStr) =>
        DRefGroup.AddToGroup<T>(groupName, drefStr);

    public override void SendEventToSim(SimEvent ev) {
        // Only PAUSE_TOGGLE is sent, as a four-byte PAUS packet; every other event is ignored.
        if (ev == SimEvent.PAUSE_TOGGLE) {
            byte[] b = Encoding.ASCII.GetBytes("PAUS");
            SendUdp(b);
        }
    }
}
