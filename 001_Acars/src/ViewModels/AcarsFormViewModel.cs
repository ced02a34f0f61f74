/*
 * Backs the flight entry form: it holds the flight details the user edits, fills them from a
 * scheduled flight, a flight plan file, a SimBrief plan or an existing PIREP, and turns them into
 * a PIREP when the start button event arrives. Input reaches it through event-aggregator
 * subscriptions made once from the constructor, and several handlers marshal their updates onto
 * the application dispatcher. A PropertyChanged handler recomputes airport names, arrow flags and
 * distance after every property change. State is shared with the app state manager, whose current
 * PIREP, when present, receives edits to fares, fields and the lights-rule flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Forms;
using Acars.AirportDatabase;
using Acars.Events;
using Acars.Models;
using Acars.Services;
using Acars.Utils;
using Acars.ViewModels.Validations;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.Interfaces;
using AcarsLib.Lib;
using AcarsLib.SimObjects;
using Acars.Controllers;
using NLog;
using Prism.Events;

namespace Acars.ViewModels;

public class AcarsFormViewModel : ViewModelBase
{
    /// <summary>
    /// Maps single-letter flight type codes to display labels; ResetForm selects the "J" entry as
    /// the default.
    /// </summary>
    public Dictionary<string, string> FlightTypes { get; } = new Dictionary<string, string>
    {
        { "J", "Passenger" },
        { "F", "Cargo" },
        { "C", "Charter" },
        { "E", "VIP" },
        { "I", "Ambulance" },
        { "K", "Training" },
        { "M", "Mail" },
        { "P", "Ferry" },
        { "T", "Technical Test" },
        { "W", "Military" }
    };

    private readonly AppConfig _appConfig;
    private readonly AppStateManager _appStateManager;
    private readonly AirportDatabase.AirportDatabase _airportDatabase;
    private readonly IEventAggregator _events;
    private readonly IPirepController _pirepController;
    private readonly FlightService _flightService;

    private Pirep _pirep;
    /// <summary>
    /// Scheduled flight last loaded through LoadFlight; its load factor drives fare counts and it
    /// is attached to newly created PIREPs. Cleared by ResetForm.
    /// </summary>
    private Flight _flight;
    private Airline _airline;
    private Aircraft _aircraft;
    private List<Aircraft> _aircraftList;
    private bool _editable = true;
    private bool _readOnly = false;
    private string _connectBtnText = "Start Flight";
    private string _flightPhase;
    private string _timeElapsed;
    private List<Airline> _airlines;
    private string _flightType;
    private User _user;
    private string _flightId;
    private string _flightNumber;
    private string _routeLeg;
    private string _routeCode;
    private string _notes;
    private string _route;
    private string _depIcao;
    private string _arrIcao;
    private string _altIcao;
    private string _depIcaoName;
    private string _arrIcaoName;
    private int _flightLevel;
    private string _distance;
    private bool _ignoreLightsRules = false;
    /// <summary>
    /// Plan loaded from a file or SimBrief; while set, Distance shows the plan's own distance
    /// instead of the computed one, and StartPirep attaches it to a new PIREP.
    /// </summary>
    private FlightPlan _flightPlan;
    private bool _dptArrowVisible;
    private bool _arrArrowVisible;
    private bool _anyArrowsShowing;
    private ObservableCollection<Fare> _fares;
    private ObservableCollection<PirepField> _fields;
    private Visibility _pirepFieldsVisibility;
    private string _actionButtonText = "Start Flight";

    public AcarsFormViewModel(IEventAggregator events, AppConfig appConfig, AppStateManager appStateManager,
        AirportDatabase.AirportDatabase airportDatabase, FlightService flightService, IPirepController pirepController)
    {
        _events = events;
        _appConfig = appConfig;
        _appStateManager = appStateManager;
        _airportDatabase = airportDatabase;
        _flightService = flightService;
        _pirepController = pirepController;

        // Both collections exist before RegisterListeners runs, so no subscribed handler starts
        // with a null Fares or Fields.
        Fares = new ObservableCollection<Fare>();
        Fields = new ObservableCollection<PirepField>();

        RegisterListeners();
    }

    public Pirep Pirep
    {
        get => _pirep;
        set => SetProperty(ref _pirep, value);
    }

    public Airline Airline
    {
        get => _airline;
        set => SetProperty(ref _airline, value);
    }

    public Aircraft Aircraft
    {
        get => _aircraft;
        // Assigning an aircraft rebuilds Fares from that aircraft, applying the current _flight's
        // load factor if one is loaded; assigning null leaves Fares as it was.
        set
        {
            SetProperty(ref _aircraft, value);

            if (value != null)
            {
                LoadAircraftFaresFromFlight();
            }
        }
    }

    public List<Aircraft> AircraftList
    {
        get => _aircraftList;
        set => SetProperty(ref _aircraftList, value);
    }

    public bool Editable
    {
        get => _editable;
        set => SetProperty(ref _editable, value);
    }

    public bool ReadOnly
    {
        get => _readOnly;
        set => SetProperty(ref _readOnly, value);
    }

    public string ConnectButtonText
    {
        get => _connectBtnText;
        set => SetProperty(ref _connectBtnText, value);
    }

    public string FlightPhase
    {
        get => _flightPhase;
        set => SetProperty(ref _flightPhase, value);
    }

    public string TimeElapsed
    {
        get => _timeElapsed;
        set => SetProperty(ref _timeElapsed, value);
    }

    public List<Airline> Airlines
    {
        get => _airlines;
        set => SetProperty(ref _airlines, value);
    }

    public string FlightType
    {
        get => _flightType;
        set => SetProperty(ref _flightType, value);
    }

    public User User
    {
        get => _user;
        set => SetProperty(ref _user, value);
    }

    public string FlightId
    {
        get => _flightId;
        set => SetProperty(ref _flightId, value);
    }

    [CustomValidation(typeof(PirepValidation), nameof(FlightNumber))]
    public string FlightNumber
    {
        get => _flightNumber;
        set => SetProperty(ref _flightNumber, value);
    }

    public string RouteLeg
    {
        get => _routeLeg;
        set => SetProperty(ref _routeLeg, value);
    }

    public string RouteCode
    {
        get => _routeCode;
        set => SetProperty(ref _routeCode, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public string Route
    {
        get => _route;
        set => SetProperty(ref _route, value);
    }

    [CustomValidation(typeof(PirepValidation), nameof(PirepValidation.ValidAirport))]
    public string DepIcao
    {
        get => _depIcao;
        set
        {
            // Codes are stored trimmed and upper-cased, so " abcd " becomes "ABCD"; null and empty
            // values pass through unchanged.
            if (!string.IsNullOrEmpty(value)) value = value.Trim().ToUpper();
            SetProperty(ref _depIcao, value);
        }
    }

    [CustomValidation(typeof(PirepValidation), nameof(PirepValidation.ValidAirport))]
    public string ArrIcao
    {
        get => _arrIcao;
        set
        {
            if (!string.IsNullOrEmpty(value)) value = value.Trim().ToUpper();
            SetProperty(ref _arrIcao, value);
        }
    }

    public string AltIcao
    {
        get => _altIcao;
        set
        {
            if (!string.IsNullOrEmpty(value)) value = value.Trim().ToUpper();
            SetProperty(ref _altIcao, value);
        }
    }

    public string DepIcaoName
    {
        get => _depIcaoName;
        set => SetProperty(ref _depIcaoName, value);
    }

    public string ArrIcaoName
    {
        get => _arrIcaoName;
        set => SetProperty(ref _arrIcaoName, value);
    }

    public int FlightLevel
    {
        get => _flightLevel;
        set => SetProperty(ref _flightLevel, value);
    }

    public string Distance
    {
        get => _distance;
        set => SetProperty(ref _distance, value);
    }

    public bool IgnoreLightsRules
    {
        // While the app state holds a PIREP its flag is the source of truth; the backing field
        // only answers when no PIREP exists.
        get
        {
            if (_appStateManager.Pirep != null)
            {
                return _appStateManager.Pirep.IgnoreLightsRules;
            }

            return _ignoreLightsRules;
        }
        set
        {
            // Writes through to the active PIREP so a flight already in progress picks up the
            // change, and still updates the backing field.
            if (_appStateManager.Pirep != null)
            {
                _appStateManager.Pirep.IgnoreLightsRules = value;
            }

            SetProperty(ref _ignoreLightsRules, value);
        }
    }

    public bool DptArrowVisible
    {
        get => _dptArrowVisible;
        set => SetProperty(ref _dptArrowVisible, value);
    }

    public bool ArrArrowVisible
    {
        get => _arrArrowVisible;
        set => SetProperty(ref _arrArrowVisible, value);
    }

    public bool AnyArrowsShowing
    {
        get => _anyArrowsShowing;
        set => SetProperty(ref _anyArrowsShowing, value);
    }

    [CustomValidation(typeof(PirepValidation), "ValidateFares")]
    public ObservableCollection<Fare> Fares
    {
        get => _fares;
        set => SetProperty(ref _fares, value);
    }

    public ObservableCollection<PirepField> Fields
    {
        get => _fields;
        set => SetProperty(ref _fields, value);
    }

    public string ActionButtonText
    {
        get => _actionButtonText;
        set => SetProperty(ref _actionButtonText, value);
    }

    public Visibility PirepFieldsVisibility
    {
        get => _pirepFieldsVisibility;
        set => SetProperty(ref _pirepFieldsVisibility, value);
    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private void RegisterListeners()
    {
        // Each UI action and application event is routed to a handler here; this runs once, from
        // the constructor.
        _events.GetEvent<LoadFlight>().Subscribe(LoadFlight);
        _events.GetEvent<BtnLoadFlightplan>().Subscribe(LoadFlightFromFile);
        _events.GetEvent<BtnStartFlight>().Subscribe(StartPirep);
        _events.GetEvent<FareEdited>().Subscribe(FareEdited);
        _events.GetEvent<FieldEdited>().Subscribe(PirepFieldEdited_Event);
        _events.GetEvent<ResetAndClearFlight>().Subscribe(ResetForm);
        _events.GetEvent<ConfigLoaded>().Subscribe(ConfigLoaded_Event);

        // Validation is switched on once the window reports it has loaded; StartPirep also
        // switches it on.
        _events.GetEvent<WindowLoaded>().Subscribe(a => { IsValidationEnabled = true; });
        // Copies an existing PIREP into the form on the UI thread. Assigning Aircraft rebuilds
        // Fares from the aircraft, so LoadAircraftFaresFromPirep must run afterwards to replace
        // them with the PIREP's own fares.
        _events.GetEvent<SetPirep>().Subscribe(pirep =>
        {
            System.Windows.Application.Current.Dispatcher?.Invoke(() =>
            {
                Pirep = pirep;
                Airline = Pirep.Airline;
                Aircraft = Pirep.Aircraft;
                FlightId = Pirep.FlightId;
                FlightNumber = Pirep.FlightNumber;
                FlightType = Pirep.FlightType;
                RouteLeg = Pirep.RouteLeg;
                RouteCode = Pirep.RouteCode;
                DepIcao = Pirep.DepartureIcao;
                ArrIcao = Pirep.ArrivalIcao;
                AltIcao = Pirep.AltIcao;
                Route = Pirep.Route;
                FlightLevel = Pirep.FlightLevel;
                IgnoreLightsRules = Pirep.IgnoreLightsRules;

                LoadAircraftFaresFromPirep(pirep);
                // Fields come from the PIREP, but only when the remote config defines fields at
                // all; otherwise the panel is collapsed and left empty.
                LoadFieldsFromConfig(pirep);
            });
        });
        _events.GetEvent<UpdateAirlines>().Subscribe(airlines =>
        {
            System.Windows.Application.Current.Dispatcher?.Invoke(() => { Airlines = airlines; });
        });
        _events.GetEvent<UpdateUser>().Subscribe(user =>
        {
            System.Windows.Application.Current.Dispatcher?.Invoke(() =>
            {
                User = user;
                // The user's aircraft become the selectable list until a loaded flight supplies
                // its own.
                AircraftList = User.Aircraft;
            });
        });
        _events.GetEvent<SetReadOnly>().Subscribe(readOnly =>
        {
            System.Windows.Application.Current.Dispatcher?.Invoke(() =>
            {
            });
        });
        _events.GetEvent<ChangeActionButton>().Subscribe(action =>
        {
            // Both labels take the action's description, and StartPirep compares ConnectButtonText
            // with "Start Flight" and "File Flight", so these descriptions decide whether the
            // start button does anything.
            ConnectButtonText = action.Description();
            ActionButtonText = action.Description();
        });
        _events.GetEvent<StateChanged>().Subscribe(text =>
        {
            System.Windows.Application.Current.Dispatcher?.Invoke(() =>
            {
                FlightPhase = text.Description();
                Logger.Info("Setting flight phase to " + text.Description());
            });
        });

        // Hooks the view model's own change notifications so the derived airport names, arrows and
        // distance follow the ICAO fields.
        PropertyChanged += AcarsFormViewModel_PropertyChanged;
    }

    private void ConfigLoaded_Event(RemoteConfig config)
    {
        // Reloads the field list from the config alone, discarding whatever Fields held, including
        // fields added from a flight.
        LoadFieldsFromConfig();
    }

    /// <summary>
    /// Runs for every PropertyChanged raised on this view model, not only ICAO changes, so names,
    /// arrows and distance are recomputed whatever changed, including by its own assignments below.
    /// </summary>
    private void AcarsFormViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        FsAirport depAirport = null;
        FsAirport arrAirport = null;

        // Lookup is attempted only for codes of three or more characters, so one or two typed
        // letters never query the database.
        if (!string.IsNullOrEmpty(DepIcao) && DepIcao.Length > 2)
            depAirport = _airportDatabase.Airports.FindById(DepIcao.ToUpper());

        if (!string.IsNullOrEmpty(ArrIcao) && ArrIcao.Length > 2)
            arrAirport = _airportDatabase.Airports.FindById(ArrIcao.ToUpper());

        if (depAirport != null && !string.IsNullOrEmpty(depAirport.Name))
        {
            DepIcaoName = depAirport.Name;
            DptArrowVisible = true;
        }
        else
        {
            DepIcaoName = "";
            DptArrowVisible = false;
        }

        if (arrAirport != null && !string.IsNullOrEmpty(arrAirport.Name))
        {
            ArrIcaoName = arrAirport.Name;
            ArrArrowVisible = true;
        }
        else
        {
            ArrIcaoName = "";
            ArrArrowVisible = false;
        }

        // True only when both airports resolved to an entry with a name.
        AnyArrowsShowing = DptArrowVisible && ArrArrowVisible;

        // Without a loaded plan the distance is the one between the two airport locations rounded
        // to two decimals, e.g. 123.456 becomes "123.46nm"; with a plan its own Distance is shown
        // as it is.
        if (_flightPlan == null)
        {
            if (depAirport != null && arrAirport != null)
            {
                var rounded = Math.Round(depAirport.Location.DistanceFromInNauticalMiles(arrAirport.Location), 2);
                Distance = rounded + "nm";
            }
            else
            {
                Distance = "";
            }
        }
        else
        {
            Distance = _flightPlan.Distance + "nm";
        }
    }

    /// <summary>
    /// Turns the form into a PIREP. Checks run in order and each stops at the first failure with an
    /// error message: attribute validation, airline, aircraft, then both airports in the database.
    /// An active PIREP is updated in place; otherwise a new one is built.
    /// </summary>
    private void StartPirep(bool a)
    {
        // Acts only when the button shows one of the two start texts; any other label set through
        // ChangeActionButton makes this a no-op.
        if (ConnectButtonText != "Start Flight" && ConnectButtonText != "File Flight")
            return;

        // Enable validations
        IsValidationEnabled = true;

        // Cause a validation to be triggered (if one hasn't already)
        ValidateProperties();

        if (HasErrors)
        {
            var result = "";
            foreach (var keyVal in GetAllErrors())
            {
                // Raise these errors back up, so they are displayed in the viewmodel, this will only raise
                // errors that have been validated, the end result is all the validated errors are displayed
                // as validations are raised. we cheat since this method is the only thing that calls a validation
                RaisePropertyChanged(keyVal.Key);
                // Only the first message per property goes into the combined text, each on its own
                // line.
                result += Environment.NewLine + keyVal.Value[0];
            }

            _appStateManager.ErrorMessage("Please correct the errors: " + result);
            return;
        }

        var airline = Airline;
        if (airline == null)
        {
            _appStateManager.ErrorMessage("You must select an airline");
            return;
        }

        var aircraft = Aircraft;
        if (aircraft == null)
        {
            _appStateManager.ErrorMessage("You must select an aircraft");
            return;
        }

        // Airports are fetched here rather than taken from the PropertyChanged handler, so the
        // PIREP receives the database objects for the codes as they are at this moment.
        var depAirport = _airportDatabase.Airports.FindById(DepIcao.ToUpper());
        if (depAirport == null)
        {
            _appStateManager.ErrorMessage("The departure airport is unknown, you might need to re-scan the scenery");
            return;
        }

        var arrAirport = _airportDatabase.Airports.FindById(ArrIcao.ToUpper());
        if (arrAirport == null)
        {
            _appStateManager.ErrorMessage("The arrival airport is unknown, you might need to re-scan the scenery");
            return;
        }

        bool newFlight = false;
        Pirep pirep;

        // Reusing the app state's PIREP means starting again overwrites its form-derived values
        // instead of creating a second report.
        if (_appStateManager.Pirep != null)
        {
            pirep = _appStateManager.Pirep;
        }
        else
        {
            pirep = new Pirep();
            newFlight = true;
        }

        pirep.Airline = airline;
        pirep.Aircraft = aircraft;
        pirep.FlightId = FlightId;
        pirep.FlightNumber = FlightNumber;
        pirep.FlightType = FlightType;
        pirep.RouteLeg = RouteLeg;
        pirep.RouteCode = RouteCode;
        pirep.FsDepartureAirport = depAirport;
        pirep.FsArrivalAirport = arrAirport;
        pirep.Notes = Notes;
        // A level of 0, for example when nothing was entered and no plan supplied one, is stored
        // as 10.
        pirep.FlightLevel = FlightLevel != 0 ? FlightLevel : 10;
        pirep.IgnoreLightsRules = IgnoreLightsRules;
        
        // Fares and fields are copied for both new and existing PIREPs; a fare that fails to parse
        // shows an error and ends fare copying, but the start continues.
        SaveAircraftFaresToPirep(pirep);
        SaveFieldsToPirep(pirep);

        // Applied only to a freshly created PIREP, so an existing one keeps its sim type, state,
        // flight, flight plan and route.
        if (newFlight)
        {
            pirep.SimType = _appStateManager.Settings.SimType;
            pirep.State = AcarsLib.Enums.States.NotStarted;
            pirep.Flight = _flight;

            if (_flightPlan != null)
            {
                Logger.Info("Found loaded flight plan, adding to PIREP");
                pirep.FlightPlan = _flightPlan;
                pirep.Route = _flightPlan.Route;
            }
            else
            {
                Logger.Info("No flight plan found, adding in generic");
                // Without a loaded plan one is built from just the two airports, and the typed
                // route is used.
                pirep.FlightPlan = new FlightPlan(depAirport, arrAirport);
                pirep.Route = Route;
            }

            // Records the app version and the beta update setting as a PIREP field.
            var beta = _appConfig.UpdateCheckBeta ? "Yes" : "No";
            var version = Utils.Version.GetVersion() + " (Beta: " + beta + ")";
            pirep.SetField("Version", version);
        }

        if (ConnectButtonText == "File Flight")
        {
            // This kind of puts us into a PrepareToFile state, but one that we can't trigger from
            // the state machine, since we are in NotStarted state and can't fire the correct trigger.
            _events.GetEvent<ChangeTab>().Publish(SelectedTab.Summary);
            // File Flight switches to the summary tab and publishes the summary state instead of
            // handing the PIREP to the controller.
            _events.GetEvent<SummaryWindowState>().Publish(true);
        }
        else
        {
            // Any other accepted label passes the PIREP to the controller's StartPirep with false
            // as its second argument.
            _pirepController.StartPirep(pirep, false);
        }
    }

    /// <summary>
    /// Pushes edited fare counts into the active PIREP; with no PIREP yet, edits stay in Fares
    /// until StartPirep copies them.
    /// </summary>
    private void FareEdited(bool a)
    {
        if (_appStateManager.Pirep != null)
        {
            SaveAircraftFaresToPirep(_appStateManager.Pirep);
        }
    }

    /// <summary>
    /// Pushes edited field values into the active PIREP; with no PIREP yet, they stay in Fields
    /// until StartPirep copies them.
    /// </summary>
    private void PirepFieldEdited_Event(bool a)
    {
        if (_appStateManager.Pirep != null)
        {
            SaveFieldsToPirep(_appStateManager.Pirep);
        }
    }

    /// <summary>
    /// Each fare with a name and a Value is parsed into Count, then matched against the PIREP's
    /// fares by RemoteId: absent ones are added, present ones take the new count. A non-numeric
    /// value such as "12a" shows an error and stops the loop, leaving earlier fares saved and later
    /// ones untouched.
    /// </summary>
    private void SaveAircraftFaresToPirep(Pirep pirep)
    {
        if (pirep == null)
        {
            return;
        }
        
        foreach (Fare fare in Fares)
        {
            if (!string.IsNullOrEmpty(fare.Name) && fare.Value != null)
            {
                try
                {
                    fare.Count = int.Parse(fare.Value);
                }
                catch
                {
                    _appStateManager.ErrorMessage("Fare for " + fare.Name + " is not a number");
                    return;
                }
                
                Logger.Info($"Saving fare to PIREP, name={fare.Name}, count={fare.Count}");

                if (pirep.Fares[fare.RemoteId] == null)
                {
                    pirep.Fares.Add(fare);
                }
                else
                {
                    pirep.Fares[fare.RemoteId].Count = fare.Count;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds Fares from the selected aircraft, skipping fares with blank names. Without a flight
    /// load factor each fare keeps its own Count; with one, a load percentage is drawn around the
    /// factor and applied to the fare's capacity.
    /// </summary>
    private void LoadAircraftFaresFromFlight()
    {
        Fares.Clear();
        if (Aircraft == null || Aircraft.Fares.Count == 0)
        {
            return;
        }
        
        foreach (Fare fare in Aircraft.Fares)
        {
            Logger.Info("Loading fares, name=" + fare.Name);

            if (string.IsNullOrEmpty(fare.Name) || string.IsNullOrWhiteSpace(fare.Name))
            {
                Logger.Debug("Fare with blank/empty name, skipping");
                continue;
            }

            var count = fare.Count;
            
            if (_flight != null && _flight.LoadFactor > 0)
            {
                Logger.Info($"Using fare with a load factor, {_flight.LoadFactor}, variance={_flight.LoadFactorVariance}");
                
                // Setup variance and randomizer, if needed
                Random random = new();
                // Random.Next excludes its upper bound, hence the +1: factor 80 with variance 5
                // draws an integer from 75 to 85 inclusive. Draws above 100 are clamped to 100.
                int amt = random.Next((int)(_flight.LoadFactor - _flight.LoadFactorVariance), (int)(_flight.LoadFactor + _flight.LoadFactorVariance + 1));
                if (amt > 100) amt = 100; // Max load factor
                double percent = (double)amt / 100;
                
                // E.g. capacity 150 at 0.80 gives Math.Round(120.0) = 120; checked makes an
                // out-of-range result throw instead of wrapping.
                count = checked((int)Math.Round(fare.Capacity * percent));
                
                // Max passengers
                if (count > fare.Capacity)
                {
                    count = fare.Capacity;
                }
            }

            // Value is the text shown and edited in the form, Count the number; both are set so
            // they agree until the user edits Value, which SaveAircraftFaresToPirep parses back
            // into Count.
            fare.Value = $"{count}";
            fare.Count = count;
            
            Fares.Add(fare);
        }
    }

    /// <summary>
    /// Replaces Fares with the PIREP's own fare list, with no load factor applied.
    /// </summary>
    private void LoadAircraftFaresFromPirep(Pirep pirep)
    {
        Fares.Clear();
        foreach (Fare fare in pirep.Fares)
        {
            Fares.Add(fare);
        }
    }

    /// <summary>
    /// With pirep null the app config's fields are shown, otherwise the PIREP's; either way a
    /// missing or empty config field list collapses the panel and shows nothing.
    /// </summary>
    private void LoadFieldsFromConfig(Pirep pirep = null)
    {
        Fields.Clear();
        
        if (_appStateManager.Config.Fields == null || _appStateManager.Config.Fields.Count == 0)
        {
            PirepFieldsVisibility = Visibility.Collapsed;
            return;
        }

        // If the PIREP is passed in, use those fields, otherwise use the application config fields
        PirepFieldCollection fields = pirep == null ? _appStateManager.Config.Fields : pirep.PirepFields;
        PirepFieldsVisibility = Visibility.Visible;

        foreach (var field in fields)
        {
            Fields.Add(field);
        }
    }

    /// <summary>
    /// Matches form fields to PIREP fields by name: missing ones are added, existing ones take the
    /// new value and have Exported reset to false.
    /// </summary>
    private void SaveFieldsToPirep(Pirep pirep = null)
    {
        if (pirep == null)
        {
            return;
        }
        
        foreach (PirepField field in Fields)
        {
            Logger.Info("Setting field '" + field.Name + "' to '" + field.Value);
            PirepField pirepField = pirep.PirepFields[field.Name];
            if (pirepField == null)
            {
                pirep.PirepFields.Add(field);
            }
            else
            {
                pirepField.Value = field.Value;
                pirepField.Exported = false;
            }
        }
    }

    /// <summary>
    /// Lets the user pick a .pln, .fms or .xml file and fills departure, arrival, alternate, route
    /// and level from the parsed plan. Cancelling leaves the form unchanged; a failed load leaves
    /// _flightPlan null, dropping any plan loaded before. Any exception, including an overflow from
    /// the checked cruise-altitude cast, is logged and swallowed, and the dialog is disposed in
    /// finally on every path.
    /// </summary>
    private void LoadFlightFromFile(bool a)
    {
        var ofd = new OpenFileDialog
        {
            Filter = "Flight Plan Files (*.pln, *.fms, *.xml)|*.pln;*.fms;*.xml"
        };
        try
        {
            if (ofd.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            _flightPlan = _flightService.LoadFlightPlanFromFile(ofd.FileName);
            if (_flightPlan == null)
            {
                _appStateManager.ErrorMessage("Error loading flight plan, please see logs");
                return;
            }

            DepIcao = _flightPlan.DepartureAirportICAO;
            ArrIcao = _flightPlan.ArrivalAirportICAO;
            AltIcao = _flightPlan.AltICAO;
            Route = _flightPlan.Route;
            FlightLevel = checked((int)_flightPlan.CruiseAlt);

            AppCenterUtil.TrackEvent("Flightplan Loaded", "Type", _flightPlan.FlightPlanType.Description());
        }
        catch (Exception e)
        {
            Logger.Error(e);
            return;
        }
        finally
        {
            ofd.Dispose();
        }
    }

    /// <summary>
    /// Fills the form from a scheduled flight. Being async void, it returns to the event publisher
    /// at the SimBrief await, and the aircraft list, fields and fares are filled in later when that
    /// await completes.
    /// </summary>
    private async void LoadFlight(Flight flight)
    {
        // Set first because LoadAircraftFaresFromFlight, called at the end and from the Aircraft
        // setter, reads its load factor.
        _flight = flight;

        // Airline becomes null when no loaded airline has the flight's airline RemoteId.
        Airline = Airlines.Find(al =>
        {
            return al.RemoteId == flight.Airline.RemoteId;
        });

        FlightNumber = flight.FlightNumber;
        FlightId = flight.RemoteId;
        RouteCode = flight.RouteCode;
        RouteLeg = flight.RouteLeg;
        DepIcao = flight.DepartureICAO;
        ArrIcao = flight.ArrivalICAO;
        AltIcao = flight.AltICAO;
        Route = flight.Route;
        FlightLevel = flight.Level;

        Logger.Info("Loading flight, ID=" + flight.RemoteId);

        // A SimBrief plan overrides the ICAO codes, route and level just copied from the flight;
        // if it fails, those flight values stay and _flightPlan is left null.
        if (flight.SimBrief != null)
        {
            Logger.Info("Loading flight plan from Simbrief, SimBrief.ID=" + flight.SimBrief.Id);
            _flightPlan = await _flightService.LoadFromSimbrief(flight.SimBrief);

            if (_flightPlan != null)
            {
                DepIcao = _flightPlan.DepartureAirportICAO;
                ArrIcao = _flightPlan.ArrivalAirportICAO;
                AltIcao = _flightPlan.AltICAO;
                Route = _flightPlan.Route;
                FlightLevel = checked((int)_flightPlan.CruiseAlt);

                AppCenterUtil.TrackEvent("Flightplan Loaded", "Type", FlightPlanType.SimBrief.Description());
            }
            else
            {
                _appStateManager.ErrorMessage("Error loading SimBrief flightplan, see logs");
            }
        }

        // The flight's aircraft replace the user's list; an empty list only produces a warning
        // message and loading continues.
        AircraftList = flight.Aircraft;

        if (AircraftList.Count == 0)
        {
            _appStateManager.ErrorMessage("There are no aircraft available for this flight");
        }

        // Flight fields
        Fields ??= new ObservableCollection<PirepField>();
        if (flight.Fields != null && flight.Fields.Count > 0)
        {
            foreach (var fld in flight.Fields)
            {
                Logger.Info($"Loading fields from flight, name={fld.Key}, value={fld.Value}");
                var field = new PirepField
                {
                    Name = fld.Key,
                    Value = fld.Value,
                    FromFlight = true
                };
                Fields.Add(field);
            }
        }

        // Aircraft Fares
        LoadAircraftFaresFromFlight();
    }

    /// <summary>
    /// Returns the form and app state to a blank new flight: flight, plan and PIREP references are
    /// dropped, text fields emptied, type reset to "J", the aircraft list restored from the user
    /// and Fares cleared, while Fields is left as it is. The reset trigger is published to the
    /// state machine last, after the form is cleared.
    /// </summary>
    private void ResetForm(bool a)
    {
        _flight = null;
        _flightPlan = null;
        Pirep = null;
        _appStateManager.Pirep = null;
        ReadOnly = false;
        ConnectButtonText = "Start Flight";
        
        if (!String.IsNullOrEmpty(FlightNumber)) FlightNumber = "";
        if (!String.IsNullOrEmpty(DepIcao)) DepIcao = "";
        if (!String.IsNullOrEmpty(ArrIcao)) ArrIcao = "";
        if (!String.IsNullOrEmpty(AltIcao)) AltIcao = "";
        if (!String.IsNullOrEmpty(Route)) Route = "";

        FlightId = "";
        FlightType = "J";
        RouteCode = "";
        RouteLeg = "";

        if (_appStateManager.User?.Aircraft != null)
        {
            AircraftList = _appStateManager.User.Aircraft;
        }

        Fares?.Clear();

        _events.GetEvent<StateMachineFire>().Publish(AcarsLib.Enums.Triggers.ResetToNewPirep);
    }
}
