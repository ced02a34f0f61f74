using Acars.SimClient;
using Acars.SimClient.Features;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.Models;
using AcarsLib.SimObjects;
using AcarsLib.Utils;
using LiteDB;

namespace Acars.Models;

/// <summary>
/// A flight report being flown: the form's values, the state, and what is collected during the
/// flight. Stored in the "pireps" table; RemoteId is the server's id, empty until prefiled.
/// </summary>
public class Pirep : Model
{
    /// <summary>
    /// Guards the PIREP's lists across threads.
    /// </summary>
    public static object Lock = new();

    /// <summary>
    /// Serialises prefile, file and updates with the server.
    /// </summary>
    public static SemaphoreSlim ThreadLock = new(1, 1);

    private PirepState _state;

    public string RemoteId { get; set; } = "";

    [BsonIgnore] public bool IsOffline => string.IsNullOrEmpty(RemoteId);

    public SimType SimType { get; set; }

    public Airline Airline { get; set; }
    public Aircraft Aircraft { get; set; }
    public Flight Flight { get; set; }
    public FlightPlan FlightPlan { get; set; }
    public string FlightId { get; set; }
    public string FlightNumber { get; set; }
    public string FlightType { get; set; }
    public string RouteLeg { get; set; }
    public string RouteCode { get; set; }
    public string Route { get; set; }
    public string Notes { get; set; }
    public int FlightLevel { get; set; }
    public FsAirport FsDepartureAirport { get; set; }
    public FsAirport FsArrivalAirport { get; set; }
    public int PlannedFlightTime { get; set; }
    public bool IgnoreLightsRules { get; set; }
    public bool PauseAtTod { get; set; }
    public int PauseTodDistance { get; set; }
    public bool UseRealTime { get; set; }
    public string SourceName { get; set; } = "ACARS";
    public int Score { get; set; }

    [BsonIgnore] public string DepartureIcao => FsDepartureAirport?.ICAO;
    [BsonIgnore] public string ArrivalIcao => FsArrivalAirport?.ICAO;
    [BsonIgnore] public string AltIcao => FlightPlan?.AltICAO ?? Flight?.AltICAO;
    [BsonIgnore] public string SimbriefId => FlightPlan?.SimbriefId ?? Flight?.SimBrief?.Id;
    [BsonIgnore] public double PlannedDistance => FlightPlan?.Distance ?? 0;

    /// <summary>
    /// Setting a new state keeps the one before in PreviousState.
    /// </summary>
    public PirepState State
    {
        get => _state;
        set
        {
            if (value != _state)
            {
                PreviousState = _state;
            }

            SetProperty(ref _state, value);
        }
    }

    public PirepState PreviousState { get; set; }

    /// <summary>
    /// The state's ADREP code, sent as the PIREP's status.
    /// </summary>
    [BsonIgnore] public string Phase => State.ADREPText();

    public bool IsResuming { get; set; }
    public bool StartedWithBrakes { get; set; }
    public DateTime StartTime { get; set; }
    public long DataIdCounter { get; set; }

    public List<Acars> Acars { get; set; } = new();
    public List<Acars> Logs { get; set; } = new();
    public List<LogItem> DisplayLogs { get; set; } = new();
    public FareCollection Fares { get; set; } = new();
    public PirepFieldCollection PirepFields { get; set; } = new();

    public RouteTracker RouteTracker { get; set; } = new();
    public TimeTracker TimeTracker { get; set; } = new();
    [BsonIgnore] public AcarsDataBuffer DataBuffer { get; private set; } = new();

    public AcarsStartRequest Features { get; set; }

    /// <summary>
    /// The aircraft's lights and flaps as the config map reads them; made anew at each start.
    /// </summary>
    [BsonIgnore] public AircraftFeatures AircraftFeatures { get; set; }
    public AcarsDataRequest AcarsData { get; set; }

    [BsonIgnore] public double ActualDistance => RouteTracker.DistanceNm;

    /// <summary>
    /// Minutes flown so far, pauses left out.
    /// </summary>
    [BsonIgnore] public int FlightTime => (int)TimeTracker.ElapsedTime().TotalMinutes;

    public DateTime BlocksOffTimeActual { get; set; }
    public DateTime BlocksOnTimeActual { get; set; }
    public DateTime BlocksOffTimeReported { get; set; }
    public DateTime BlocksOnTimeReported { get; set; }
    public double FuelBlocksOff { get; set; }
    public double FuelUsed { get; set; }
    public double LandingRate { get; set; }

    /// <summary>
    /// Rebuilds what is not stored, before a flight starts or resumes; a new PIREP starts boarding.
    /// </summary>
    public void Init()
    {
        DataBuffer = new AcarsDataBuffer();
        DataBuffer.SetSimType(SimType);
        if (State == PirepState.Initialized)
        {
            State = PirepState.Boarding;
        }
    }

    /// <summary>
    /// Sets a custom field; a changed value is sent to the server again.
    /// </summary>
    public void SetField(string key, string value)
    {
        var field = PirepFields[key];
        if (field == null)
        {
            PirepFields.Add(new PirepField { Name = key, Value = value });
        }
        else if (field.Value != value)
        {
            field.Value = value;
            field.Exported = false;
        }
    }

    /// <summary>
    /// The field's value, or null when it is not set.
    /// </summary>
    public string GetField(string key) => PirepFields[key]?.Value;
}
