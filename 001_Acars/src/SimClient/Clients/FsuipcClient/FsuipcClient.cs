/*
 * Reads aircraft and simulator state over an FSUIPC connection and turns the raw offset values
 * into start and data requests. Offsets in the "Start" group are built along with the object, and
 * CreateStartRequest reads them and publishes an AcarsStartRequest. RegisterDataStreams rebuilds
 * the "Data" group and loads aircraft feature rules from that request's title and config file.
 * Each timer tick goes through HandleDataTimer, which connects if needed, processes the "Data"
 * group and scales its values into an AcarsDataRequest. RegisterDataStreams must run before the
 * first tick, because the "Data" offsets stay null until then.
 */
using System;
using Acars;
using Acars.Events;
using Acars.Models;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.Utils;
using Force.DeepCloner;
using FSUIPC;
using NLog;
using Prism.Events;

namespace Acars.SimClient.Clients.FsuipcClient;

public class FsuipcClient : AbstractSimClient, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Static lock held by CreateDataRequest while it reads the "Data" offsets.
    /// </summary>
    private static readonly object Lock = new object();
    /// <summary>
    /// The "Start" group offsets are registered when the object is created and hold new values only
    /// after CreateStartRequest processes that group.
    /// </summary>
    private readonly Offset<byte> _asInMenu = new("Start", 0x3365);
    private readonly Offset<byte> _asReadyToFly = new("Start", 0x3364);

    private readonly Offset<string> _asTitle = new("Start", 0x3D00, 256);
    private readonly Offset<string> _asConfig = new("Start", 0x3C00, 256);
    private readonly Offset<byte> _asHour = new("Start", 0x023B);
    private readonly Offset<byte> _asMinute = new("Start", 0x023C);
    private readonly Offset<byte> _asDay = new("Start", 0x023D);
    private readonly Offset<byte> _asDaysFromYear = new("Start", 0x023E);
    private readonly Offset<byte> _asMonth = new("Start", 0x0242);
    private readonly Offset<ushort> _asYear = new("Start", 0x0240);

    private readonly Offset<FsLatitude> _asLat = new("Start", 0x0560, 8);
    private readonly Offset<FsLongitude> _asLon = new("Start", 0x0568, 8);
    private readonly Offset<uint> _asHeading = new("Start", 0x0580);
    private readonly Offset<short> _asMagVar = new("Start", 0x02A0);
    private readonly Offset<ushort> _asOnGround = new("Start", 0x0366);
    private readonly Offset<short> _asParkingBrake = new("Start", 0x0BC8);
    private readonly Offset<short> _asPaused = new("Start", 0x0264);

    private readonly Offset<byte> _asUnlimitedFuel = new("Start", 0x123F);

    private readonly Offset<byte> _asEngineType = new("Start", 0x0609);
    private readonly Offset<short> _asEngineCount = new("Start", 0x0AEC);
    private readonly Offset<ushort> _asFlapsCount = new("Start", 0x3BF8);

    /// <summary>
    /// The "Data" group offsets are assigned only in RegisterDataStreams, and each call replaces
    /// them with fresh instances.
    /// </summary>
    private Offset<byte> _adReadyToFly;
    private Offset<byte> _adInMenu;
    private Offset<byte> _adHour, _adMinute, _adSecond, _adDay, _adDaysFromYear, _adMonth;
    private Offset<ushort> _adYear;
    private Offset<ushort> _adOnGround;
    private Offset<short> _adParkingBrake;
    private Offset<short> _adSimRate;
    private Offset<short> _adSlew;
    private Offset<short> _adPaused;
    private Offset<short> _adReplay;
    private Offset<int> _adGearUp;
    private Offset<FsLatitude> _adLat;
    private Offset<FsLongitude> _adLon;
    private Offset<int> _adPitch, _adBank;
    private Offset<uint> _adHeading;
    private Offset<short> _adMagVar;
    private Offset<short> _adFlapDetentSize;
    private Offset<int> _adFlapCurrentDetent;
    private Offset<uint> _adGroundAlt; //meters
    private Offset<double> _adPlaneAlt; // output in meters
    private Offset<int> _adGroundSpeed, _adIas;
    private Offset<short> _adGForce, _adGForceTouchdown;
    private Offset<int> _adVertSpeed, _adVertSpeedTouchdown;
    private Offset<int> _adFuelWeight;
    private Offset<double> _adAircraftWeight;
    private Offset<int> _adAircraftZfw;
    private Offset<byte> _adEngineType;
    private Offset<short> _adEngCount;
    private Offset<short> _adEng1N2, _adEng2N2, _adEng3N2, _adEng4N2;
    private Offset<double> _adEng1FuelFlow, _adEng2FuelFlow, _adEng3FuelFlow, _adEng4FuelFlow;

    /// <summary>
    /// Equals 2^32, the raw span that ValueToDegrees maps onto 360 degrees.
    /// </summary>
    private const long _degreeDenominator = 0x100000000;
    private const int ParkingBrakeControl = 65794;
    /// <summary>
    /// Selects the target that Connect opens and the date path used in both requests; XPlane uses
    /// year plus day-of-year instead of month and day.
    /// </summary>
    private readonly SimType _simType;
    /// <summary>
    /// Stores the last address given to Connect, and HandleDataTimer passes it back on every tick.
    /// </summary>
    private string _connectionAddress;

    public FsuipcClient(SimType simType, IEventAggregator events) : base(events)
    {
        _simType = simType;
        // Turns off per-thread group isolation in the FSUIPC library, so the groups built here can
        // be processed from any thread.
        FSUIPCConnection.GroupsIsolatedToThread = false;
    }

    public override void RegisterDataStreams(AcarsStartRequest startRequest)
    {
        // Deleting the group first drops the offsets of any earlier registration, so the new
        // instances below are the only members of "Data".
        FSUIPCConnection.DeleteGroup("Data");
        // Clears old feature registrations before rules for the new aircraft are read.
        ConfigMap.ClearAllFeatures();
        _adReadyToFly = new Offset<byte>("Data", 0x3364);
        _adInMenu = new Offset<byte>("Data", 0x3365);
        _adHour = new Offset<byte>("Data", 0x023B);
        _adMinute = new Offset<byte>("Data", 0x023C);
        _adSecond = new Offset<byte>("Data", 0x023A);
        _adDay = new Offset<byte>("Data", 0x023D);
        _adDaysFromYear = new Offset<byte>("Data", 0x023E);
        _adMonth = new Offset<byte>("Data", 0x0242);
        _adYear = new Offset<ushort>("Data", 0x0240);
        _adOnGround = new Offset<ushort>("Data", 0x0366);
        _adParkingBrake = new Offset<short>("Data", 0x0BC8);
        _adSimRate = new Offset<short>("Data", 0x0C1A);
        _adSlew = new Offset<short>("Data", 0x05DC);
        _adPaused = new Offset<short>("Data", 0x0264);
        _adReplay = new Offset<short>("Data", 0x0628);
        _adGearUp = new Offset<int>("Data", 0x0BE8);
        _adLat = new Offset<FsLatitude>("Data", 0x0560, 8);
        _adLon = new Offset<FsLongitude>("Data", 0x0568, 8);
        _adPitch = new Offset<int>("Data", 0x578);
        _adBank = new Offset<int>("Data", 0x57C);
        _adHeading = new Offset<uint>("Data", 0x0580);
        _adMagVar = new Offset<short>("Data", 0x02A0);
        _adGroundAlt = new Offset<uint>("Data", 0x31E4);
        _adPlaneAlt = new Offset<double>("Data", 0x6020);
        _adFlapDetentSize = new Offset<short>("Data", 0x3BFA);
        _adFlapCurrentDetent = new Offset<int>("Data", 0x0BDC);
        _adGroundSpeed = new Offset<int>("Data", 0x02B4);
        _adIas = new Offset<int>("Data", 0x02BC);
        _adGForce = new Offset<short>("Data", 0x11BA);
        _adGForceTouchdown = new Offset<short>("Data", 0x11B8);
        _adVertSpeed = new Offset<int>("Data", 0x02C8);
        _adVertSpeedTouchdown = new Offset<int>("Data", 0x030C);
        _adFuelWeight = new Offset<int>("Data", 0x126C);
        _adAircraftWeight = new Offset<double>("Data", 0x30C0);
        _adAircraftZfw = new Offset<int>("Data", 0x3BFC);
        _adEngineType = new Offset<byte>("Data", 0x0609);
        _adEngCount = new Offset<short>("Data", 0x0AEC);
        _adEng1N2 = new Offset<short>("Data", 0x0896);
        _adEng2N2 = new Offset<short>("Data", 0x092E);
        _adEng3N2 = new Offset<short>("Data", 0x09C6);
        _adEng4N2 = new Offset<short>("Data", 0x0A5E);
        _adEng1FuelFlow = new Offset<double>("Data", 0x0918);
        _adEng2FuelFlow = new Offset<double>("Data", 0x09B0);
        _adEng3FuelFlow = new Offset<double>("Data", 0x0A48);
        _adEng4FuelFlow = new Offset<double>("Data", 0x0AE0);

        Log.Info("Loading config map for offset registration");
        // Rules are matched against the title and config file joined by one space; for example,
        // title "A" with config "B" gives "A B".
        var title = startRequest.Title + " " + startRequest.ConfigFile;
        ConfigMap.ReadAllRules(title);
        ConfigMap.RegisterAllFeatures(null);
    }

    public override AcarsDataRequest CreateDataRequest()
    {
        // All values read inside the lock come from this one Process call on "Data".
        Connect();
        FSUIPCConnection.Process("Data");
        lock (Lock)
        {
            // Returns null while the ready-to-fly flag is nonzero, and HandleDataTimer passes that
            // null on as "no data".
            if (_adReadyToFly.Value != 0) return null;

            var planeHeading = GeometryUtils.NormalizeHeading(ValueToDegrees(_adHeading.Value));
            var planeMagVar = ValueToMagneticVariation(_adMagVar.Value);
            // Magnetic heading is true heading minus variation before normalizing; for example,
            // true 100 with variation 5 gives 95.
            var simMagnetic = GeometryUtils.NormalizeHeading(planeHeading - planeMagVar);

            // The brake counts as set only for exactly 0x7FFF. SimRateDbl is raw/256, so 256 gives
            // 1.0 and 512 gives 2.0. Gear counts as up when its raw value is zero.
            var data = new AcarsDataRequest
            {
                IsFilled = true,
                DateTimeClient = DateTime.UtcNow,
                OnGround = _adOnGround.Value == 1,
                ParkBrake = _adParkingBrake.Value == 0x7FFF,
                SimRateDbl = _adSimRate.Value / 256.0,
                SimGroundSpeed = 1, //means 0 which is normal rate
                GearUp = _adGearUp.Value == 0
            };

            // Being in the menu also counts as paused; the ready-to-fly case has already returned
            // null above.
            data.Paused = _adPaused.Value == 1 || _adInMenu.Value != 0;

            data.Replay = _adReplay.Value == 1;
            data.SlewActive = _adSlew.Value == 1;

            var latitude = _adLat.Value;
            data.Latitude = Math.Round(latitude.DecimalDegrees, 5);
            var longitude = _adLon.Value;
            data.Longitude = Math.Round(longitude.DecimalDegrees, 5);
            data.Heading = planeHeading;
            data.HeadingMagnetic = simMagnetic;
            data.MagVar = planeMagVar;
            // The sign is flipped, so a raw value of -0x01000000 (about -1.41 degrees) is reported
            // as pitch 1.41.
            data.Pitch = Math.Round(ValueToDegrees(_adPitch.Value), 2) * -1;
            data.Bank = Math.Round(ValueToDegrees(_adBank.Value), 2);
            // Raw values carry 16 fractional bits. A ground altitude of 0x10000*100 becomes 100
            // meters, then 328.08 after the 3.2808 factor. A ground speed of 0x10000*10 becomes
            // 10*1.94384 = 19.44.
            data.GroundAltitude = Math.Round((double)_adGroundAlt.Value / 0x10000 * 3.2808, 2);
            data.PlaneAltitude = Math.Round(_adPlaneAlt.Value * 3.2808, 2);
            data.GroundSpeed = Math.Round((double)_adGroundSpeed.Value / 0x10000 * 1.94384, 2);
            // Raw IAS is divided by 128, so 12800 gives 100.
            data.AirspeedIndicated = Math.Round((double)_adIas.Value / 128, 2);
            // Raw G is divided by 624 with no rounding, so 624 gives 1.0 and 1248 gives 2.0.
            data.GForceDbl = (double)_adGForce.Value / 624;
            data.GForceTouchDown = (double)_adGForceTouchdown.Value / 624;
            // Computed as raw*60*3.2808/256, so a raw value of 256 gives 196.85; touchdown uses
            // the same formula.
            data.VerticalSpeedDbl = Math.Round(_adVertSpeed.Value * 60 * 3.2808 / 256, 2);
            data.VerticalSpeedTouchdown =
                Math.Round(_adVertSpeedTouchdown.Value * 60 * 3.2808 / 256, 2);

            // Light states come from the feature rules loaded in RegisterDataStreams, not from
            // offsets read here.
            data.NavigationLights = AircraftFeatures.IsFeatureOn(AircraftFeature.NavLight);
            data.BeaconLights = AircraftFeatures.IsFeatureOn(AircraftFeature.BeaconLight);
            data.LandingLights = AircraftFeatures.IsFeatureOn(AircraftFeature.LandingLight);
            data.LogoLight = AircraftFeatures.IsFeatureOn(AircraftFeature.LogoLight);
            data.TaxiLights = AircraftFeatures.IsFeatureOn(AircraftFeature.TaxiLight);
            data.StrobeLights = AircraftFeatures.IsFeatureOn(AircraftFeature.StrobeLight);
            data.WingLights = AircraftFeatures.IsFeatureOn(AircraftFeature.WingLight);

            // This is integer division: current detent 4096 with detent size 2048 gives 2. A size
            // of zero skips the division and leaves Flaps unset.
            if (_adFlapDetentSize.Value > 0)
                data.Flaps = _adFlapCurrentDetent.Value / _adFlapDetentSize.Value;

            // Seconds come from the "Data" group; the start request passes 0 instead.
            if (_simType == SimType.XPlane)
                data.SetDateTimeElapsedDays(_adYear.Value, _adDaysFromYear.Value, _adHour.Value, _adMinute.Value,
                    _adSecond.Value);
            else
                data.SetDateTime(_adYear.Value, _adMonth.Value, _adDay.Value, _adHour.Value,
                    _adMinute.Value, _adSecond.Value);

            //make sure heading is in valid range
            var checkHeading = data.Heading;
            // Only one turn is added or removed: -10 becomes 350 and 370 becomes 10.
            if (checkHeading < 0) data.Heading = 360 + data.Heading;
            else if (checkHeading > 360) data.Heading -= 360;

            data.TotalWeight = Math.Round(_adAircraftWeight.Value, 2);
            // Raw ZFW is divided by 256, so 256000 gives 1000. For XPlane, fuel is total weight
            // minus ZFW; other sims read the fuel weight offset directly.
            data.ZeroFuelWeight = Math.Round((double)_adAircraftZfw.Value / 256, 2);
            data.FuelQuantity = _simType == SimType.XPlane
                ? Math.Round(data.TotalWeight - data.ZeroFuelWeight, 2)
                : Math.Round((double)_adFuelWeight.Value, 2);

            data.EngineType = (EngineType)_adEngineType.Value;
            data.EngineCount = _adEngCount.Value;

            // Both arrays are sized to the engine count, so a count of 0 gives empty arrays. Only
            // the first four slots are filled, and any beyond stay 0.
            data.EngineN2Percent = new float[data.EngineCount];
            data.EngineFuelFlow = new float[data.EngineCount];
            if (data.EngineCount >= 1)
            {
                data.EngineN2Percent[0] = ConvertEngineToPercent(_adEng1N2.Value);
                data.EngineFuelFlow[0] = Convert.ToSingle(Math.Round(_adEng1FuelFlow.Value, 2));
            }

            if (data.EngineCount >= 2)
            {
                data.EngineN2Percent[1] = ConvertEngineToPercent(_adEng2N2.Value);
                data.EngineFuelFlow[1] = Convert.ToSingle(Math.Round(_adEng2FuelFlow.Value, 2));
            }

            if (data.EngineCount >= 3)
            {
                data.EngineN2Percent[2] = ConvertEngineToPercent(_adEng3N2.Value);
                data.EngineFuelFlow[2] = Convert.ToSingle(Math.Round(_adEng3FuelFlow.Value, 2));
            }

            if (data.EngineCount >= 4)
            {
                data.EngineN2Percent[3] = ConvertEngineToPercent(_adEng4N2.Value);
                data.EngineFuelFlow[3] = Convert.ToSingle(Math.Round(_adEng4FuelFlow.Value, 2));
            }

            return data;
        }
    }

    /// <summary>
    /// Maps raw 16384 to 100 percent, so 8192 gives 50 and 4096 gives 25, rounded to two places.
    /// </summary>
    private static float ConvertEngineToPercent(short value)
    {
        return Convert.ToSingle(Math.Round(value * 100 / 16384.0, 2));
    }

    /// <summary>
    /// Processing errors from the library are rethrown as SimClientError. The request is built
    /// under a lock on this instance and published after the lock is released.
    /// </summary>
    public override void CreateStartRequest()
    {
        Connect();

        try
        {
            FSUIPCConnection.Process("Start");
        }
        catch (FSUIPCException e)
        {
            throw new SimClientError(e.Message);
        }

        AcarsStartRequest startRequest;
        lock (this)
        {
            var planeHeading = GeometryUtils.NormalizeHeading(ValueToDegrees(_asHeading.Value));
            var planeMagVar = ValueToMagneticVariation(_asMagVar.Value);
            var simMagnetic = GeometryUtils.NormalizeHeading(planeHeading - planeMagVar);

            startRequest = new AcarsStartRequest
            {
                SimType = _simType,
                DateTimeClient = DateTime.UtcNow,
                Title = _asTitle.Value,
                ConfigFile = _asConfig.Value,
                Latitude = new FsLatitude(_asLat.Value.DecimalDegrees, true),
                Longitude = new FsLongitude(_asLon.Value.DecimalDegrees, true),
                Heading = planeHeading,
                HeadingMagnetic = simMagnetic,
                OnGround = _asOnGround.Value == 1,
                ParkBrake = _asParkingBrake.Value == 0x7FFF,
                Paused = _asPaused.Value == 1 || _asReadyToFly.Value != 0 || _asInMenu.Value != 0,
                FlapsCount = _asFlapsCount.Value,
                EngineType = (EngineType)_asEngineType.Value,
                EngineCount = _asEngineCount.Value,
                UnlimitedFuel = _asUnlimitedFuel.Value == 1,
                AircraftType = AircraftType.Plane
            };
            // A Helo engine type marks the aircraft as a helicopter; every other type stays Plane.
            if (startRequest.EngineType == EngineType.Helo)
                startRequest.AircraftType = AircraftType.Helicopter;

            // The "Start" group has no seconds offset, so seconds are always passed as 0.
            if (_simType == SimType.XPlane)
                startRequest.SetDateTimeElapsedDays(_asYear.Value, _asDaysFromYear.Value, _asHour.Value,
                    _asMinute.Value, 0);
            else
                startRequest.SetDateTime(_asYear.Value, _asMonth.Value, _asDay.Value, _asHour.Value,
                    _asMinute.Value, 0);
        }

        //Publish the start request so other things can setup
        Events.GetEvent<StartRequest>().Publish(startRequest);
    }

    /// <summary>
    /// Reflects the library's shared open state, not anything held by this instance.
    /// </summary>
    public bool Connected => FSUIPCConnection.IsOpen;

    /// <summary>
    /// Scales a raw value by 360/2^32 and rounds to two places; for example, 0x40000000 gives 90.
    /// </summary>
    private static double ValueToDegrees(double value)
    {
        return Math.Round(value * 360.0d / _degreeDenominator, 2);
    }

    /// <summary>
    /// Scales a raw value by 360/65536; for example, 2048 gives 11.25.
    /// </summary>
    private static double ValueToMagneticVariation(double value)
    {
        return Math.Round(value * 360.0d / 65536, 2);
    }

    /// <summary>
    /// The address is stored even when the connection is already open, but opening never uses it.
    /// The method returns true or throws and never returns false. The invalid-type error thrown
    /// inside the try is caught by the general catch and rethrown as a new SimClientError with the
    /// same message.
    /// </summary>
    public override bool Connect(string address = "", bool enableRetry = false)
    {
        _connectionAddress = address;
        if (FSUIPCConnection.IsOpen) return true;

        try
        {
            switch (_simType)
            {
                case SimType.FSX:
                    FSUIPCConnection.Open(FlightSim.FSX);
                    break;
                case SimType.XPlane:
                    FSUIPCConnection.Open(FlightSim.FS2K4);
                    break;
                case SimType.FS9:
                case SimType.P3Dv5:
                    FSUIPCConnection.Open();
                    break;
                default:
                    throw new SimClientError("Invalid sim type for FSUIPC: " + _simType.Description());
            }

            if (!FSUIPCConnection.IsOpen) throw new SimClientError("Could not open client connection");
        }
        catch (FSUIPCException e)
        {
            throw new SimClientError(e.Message);
        }
        catch (Exception e)
        {
            throw new SimClientError(e.Message);
        }

        return true;
    }

    public override void Start()
    {
        //Not required, do not run anything set by the timer in the Simulator object
    }

    /// <summary>
    /// Left empty; in this class, data arrives only through polling in HandleDataTimer.
    /// </summary>
    public override void ReceiveSimConnectMessage()
    {
    }

    /// <summary>
    /// Only FSUIPCException is translated here. A null request, an unset DateTime, or latitude and
    /// longitude both exactly 0 each yield null instead of data.
    /// </summary>
    public override AcarsDataRequest HandleDataTimer()
    {
        Connect(_connectionAddress);
        AcarsDataRequest data;
        try
        {
            data = CreateDataRequest();
        }
        catch (FSUIPCException e)
        {
            throw new SimClientError(e.Message);
        }

        if (data == null || data.DateTime == default(DateTime)) return null;
        if (data.Latitude == 0 && data.Longitude == 0) return null;

        //make a copy and send the data off, since we can't rely on passing a reference the object is cleared up
        return data.DeepClone();
    }

    /// <summary>
    /// Close failures are logged, not rethrown, so Stop does not throw because of a failed close.
    /// </summary>
    public override void Stop()
    {
        try
        {
            FSUIPCConnection.Close();
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }

    public void Dispose()
    {
        //Do nothing we are not disposable since we are handled by the Simulator object
    }

    /// <summary>
    /// Only the parking brake toggle is sent, as a control with parameter 0; every other event is
    /// ignored.
    /// </summary>
    public override void SendEventToSim(SimEvent ev)
    {
        if (ev == SimEvent.ParkingBrakeToggle)
            FSUIPCConnection.SendControlToFS(ParkingBrakeControl, 0);
    }
}
