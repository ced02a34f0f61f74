/*
 * Holds the flight entry form that a pilot fills in before a flight, covering airline, aircraft,
 * airports, route, fares and custom fields, and turns it into a Pirep when a start or file request
 * arrives. Most input arrives through event-aggregator subscriptions set up in the constructor: a
 * chosen flight, a resumed Pirep, user and airline updates, remote config and button presses.
 * Every property change reruns one handler, which looks up both airports and refreshes their
 * names, arrow flags and the distance text. Fares and custom fields flow both ways: from the
 * aircraft, flight or Pirep into the bound collections, and back into the active Pirep on edit or
 * at start. The chosen flight and flight plan stay in private fields until ResetForm clears them
 * along with the app-wide Pirep.
 */
using Acars.AirportDatabase;
using Acars.Controllers;
using Acars.Events;
using Acars.Models;
using Acars.Services;
using Acars.Utils;
using Acars.Views.ViewModels.Validations;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.Lib;
using AcarsLib.SimObjects;
using NLog;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Forms;

namespace Acars.Views.ViewModels
{
    public class AcarsFormViewModel : ViewModelBase
    {
        private readonly AppConfig _appConfig;
        private readonly AppStateManager _appStateManager;
        private readonly AirportDatabase.AirportDatabase _airportDatabase;
        private readonly IEventAggregator _events;
        private readonly IPirepController _pirepController;

        /// <summary>
        /// Loads flight plans, both from a local file in LoadFlightFromFile and from a flight's
        /// SimBrief data in LoadFlight.
        /// </summary>
        private readonly FlightService _flightService;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public Pirep Pirep
        {
            get => _pirep;
            set => SetProperty(ref _pirep, value);
        }

        /// <summary>
        /// Changing the airline refreshes the aircraft view because the filter can compare each
        /// aircraft's subfleet airline with this airline. Any exception from the refresh is
        /// swallowed, so the new selection is still stored.
        /// </summary>
        public Airline Airline
        {
            get => _airline;
            set
            {
                SetProperty(ref _airline, value);
                try
                {
                    AircraftCollectionView.Refresh();
                }
                catch (Exception e) {}
            }
        }

        /// <summary>
        /// Picking a non-null aircraft rebuilds Fares from that aircraft's fares. Setting null
        /// leaves the current fares untouched.
        /// </summary>
        public Aircraft Aircraft
        {
            get => _aircraft;
            set
            {
                SetProperty(ref _aircraft, value);
                if(value != null)
                {
                    LoadAircraftFaresFromFlight();
                }
            }
        }

        public ObservableCollection<Aircraft> AircraftList
        {
            get => _aircraftList;
            set => SetProperty(ref _aircraftList, value);
        }

        /// <summary>
        /// Wraps AircraftList. The constructor groups it by SubfleetName and installs the filter,
        /// so the combo box shows grouped, filtered aircraft.
        /// </summary>
        public ListCollectionView AircraftCollectionView
        {
            get => _aircraftCollectionView;
            set => SetProperty(ref _aircraftCollectionView, value);
        }

        /// <summary>
        /// Each keystroke in the filter box reapplies the view's filter. Matching ignores case.
        /// </summary>
        public string AircraftFilterText
        {
            get => _aircraftFilterText;
            set
            {
                SetProperty(ref _aircraftFilterText, value);
                try
                {
                    AircraftCollectionView.Refresh();
                }
                catch (Exception e) {}
            }
        }

        public bool ReadOnly
        {
            get => _readOnly;
            set => SetProperty(ref _readOnly, value);
        }

        /// <summary>
        /// StartPirep compares this text with the literals "Start Flight" and "File Flight" to
        /// decide whether to start, to file, or to do nothing, so the wording must stay in step
        /// with ActionButton descriptions.
        /// </summary>
        private string _connectBtnText = "Start Flight";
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

        /// <summary>
        /// Stored upper-cased, so "j" is kept as "J".
        /// </summary>
        public string FlightType
        {
            get => _flightType;
            set => SetProperty(ref _flightType, value.ToUpperInvariant());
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

        /// <summary>
        /// Checked by PirepValidation.FlightNumber once validation is enabled.
        /// </summary>
        [CustomValidation(typeof(PirepValidation), nameof(PirepValidation.FlightNumber))]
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

        /// <summary>
        /// Trimmed and upper-cased before storing, so " kjfk " becomes "KJFK". Null and empty
        /// values are stored as given. The airport validator runs on the normalised value.
        /// </summary>
        [CustomValidation(typeof(PirepValidation), nameof(PirepValidation.ValidAirport))]
        public string DepIcao
        {
            get => _depIcao;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    value = value.Trim().ToUpper();
                }
                SetProperty(ref _depIcao, value);
            }
        }

        /// <summary>
        /// Normalised the same way as the departure code. The property change it raises drives the
        /// airport lookup and distance in AcarsFormViewModel_PropertyChanged.
        /// </summary>
        [CustomValidation(typeof(PirepValidation), nameof(PirepValidation.ValidAirport))]
        public string ArrIcao
        {
            get => _arrIcao;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    value = value.Trim().ToUpper();
                }

                SetProperty(ref _arrIcao, value);
            }
        }

        /// <summary>
        /// Normalised like the other codes but carries no validation attribute, so the form can be
        /// submitted without an alternate.
        /// </summary>
        public string AltIcao
        {
            get => _altIcao;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    value = value.Trim().ToUpper();
                }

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

        /// <summary>
        /// When a Pirep is active, this reads from and writes to it, so toggling mid-flight takes
        /// effect on the running flight. The local field keeps the value when no Pirep exists.
        /// </summary>
        public bool IgnoreLightsRules
        {
            get => _appStateManager.Pirep?.IgnoreLightsRules ?? _ignoreLightsRules;
            set
            {
                if(_appStateManager.Pirep != null)
                {
                    _appStateManager.Pirep.IgnoreLightsRules = value;
                }

                SetProperty(ref _ignoreLightsRules, value);
            }
        }

        /// <summary>
        /// Hidden by ConfigLoaded when the remote config disables top-of-descent pause.
        /// </summary>
        public Visibility ShowPauseAtTod
        {
            get => _showPauseAtTod;
            set => SetProperty(ref _showPauseAtTod, value);
        }
        /// <summary>
        /// Backed the same way as IgnoreLightsRules: the active Pirep wins, and the local field
        /// covers the no-Pirep case.
        /// </summary>
        public bool PauseAtTod
        {
            get => _appStateManager.Pirep?.PauseAtTod ?? _pauseTod;
            set
            {
                if (_appStateManager.Pirep != null)
                {
                    _appStateManager.Pirep.PauseAtTod = value;
                }

                SetProperty(ref _pauseTod, value);
            }
        }
        /// <summary>
        /// Distance at which the top-of-descent pause triggers, stored on the active Pirep as
        /// PauseTodDistance when one exists.
        /// </summary>
        public int PauseAtDistance
        {
            get => _appStateManager.Pirep?.PauseTodDistance ?? _pauseTodDistance;
            set
            {
                if (_appStateManager.Pirep != null)
                {
                    _appStateManager.Pirep.PauseTodDistance = value;
                }

                SetProperty(ref _pauseTodDistance, value);
            }
        }
        public bool AllowFreeFlights => !DisableFreeFlights;
        /// <summary>
        /// Free flights count as disabled when no config has been loaded yet.
        /// </summary>
        public bool DisableFreeFlights => _appStateManager.Config == null || _appStateManager.Config.DisableFreeFlights;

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
        /// <summary>
        /// Set only by ConfigLoaded and never cleared. It makes StartPirep refuse any flight that
        /// does not come from search or bids.
        /// </summary>
        private bool FreeFlightsDisabled { get; set; }
        /// <summary>
        /// The flight chosen from search or bids. It is null for a free flight, which switches on
        /// the airline-only aircraft filter and switches off load-factor fares.
        /// </summary>
        private Flight _flight;
        private Airline _airline;
        private Aircraft _aircraft;
        private ObservableCollection<Aircraft> _aircraftList;
        private ListCollectionView _aircraftCollectionView;
        /// <summary>
        /// Text typed into the aircraft filter box. The filter matches it anywhere in the aircraft
        /// ident, ignoring case.
        /// </summary>
        private string _aircraftFilterText;

        /// <summary>
        /// PirepValidation.ValidateFares checks the fare entries as a whole when validation runs.
        /// </summary>
        [CustomValidation(typeof(PirepValidation), nameof(PirepValidation.ValidateFares))]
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

        private bool _readOnly;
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
        private bool _ignoreLightsRules;
        private Visibility _showPauseAtTod;
        private bool _pauseTod;
        private int _pauseTodDistance;
        private Pirep _pirep;
        private string _actionButtonText = "Start Flight";
        /// <summary>
        /// Plan loaded from a file or from SimBrief. While set, its own distance replaces the
        /// computed one, and StartPirep copies it and its route into a new Pirep.
        /// </summary>
        private FlightPlan _flightPlan;
        private bool _dptArrowVisible;
        private bool _arrArrowVisible;
        private bool _anyArrowsShowing;
        private ObservableCollection<Fare> _fares;
        private ObservableCollection<PirepField> _fields;
        private Visibility _pirepFieldsVisibility;
        private Visibility _freeFlightsLabel = Visibility.Hidden;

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

        public Visibility FreeFlightsLabel
        {
            get => _freeFlightsLabel;
            set => SetProperty(ref _freeFlightsLabel, value);
        }

        /// <summary>
        /// Builds the bound collections and the filtered aircraft view, subscribes to all events,
        /// and then applies a config that was already loaded before this view model existed.
        /// </summary>
        public AcarsFormViewModel(IEventAggregator events, AppConfig appConfig,
            AppStateManager appStateManager, AirportDatabase.AirportDatabase airportDatabase,
            FlightService flightService, IPirepController pirepController)
        {
            _events = events;
            _appConfig = appConfig;
            _appStateManager = appStateManager;
            _airportDatabase = airportDatabase;
            _flightService = flightService;
            _pirepController = pirepController;

            //
            // Combo boxes
            //
            AircraftList = new ObservableCollection<Aircraft>();
            // The collections must exist before the view and the event handlers touch them.
            // Setting PauseAtTod here goes to the local field, since no Pirep is active at
            // construction.
            Fares = new ObservableCollection<Fare>();
            Fields = new ObservableCollection<PirepField>();
            PauseAtTod = false;

            // Because the view wraps AircraftList itself, later Clear and AddRange calls on the
            // list show up in the combo box without rebuilding the view.
            AircraftCollectionView = new ListCollectionView(AircraftList);
            AircraftCollectionView.GroupDescriptions?.Add(new PropertyGroupDescription("SubfleetName"));
            // Filter trace: with no aircraft selected, a config that restricts free flights to
            // airline aircraft, no flight loaded and filter "320", an aircraft is shown only if
            // its subfleet airline matches Airline and its ident contains "320" in any case.
            AircraftCollectionView.Filter = ac =>
            {
                if (ac == null || AircraftList.Count == 0)
                {
                    return true;
                }

                // Once an aircraft is chosen, every aircraft passes the filter, so the selected
                // item never drops out of the list.
                if (Aircraft != null)
                {
                    return true;
                }

                //
                // Default to only showing airline's aircraft, otherwise
                // this causes the pilot to unknowningy file for the wrong
                // company
                //
                var showAirlineOnly = true;
                // The airline restriction applies only to free flights. A flight from search or
                // bids shows all of its aircraft.
                var config = _appStateManager.Config;
                if(config != null && config.FreeFlightsAirlineAircraftOnly && _flight == null)
                {
                    showAirlineOnly = Airline.RemoteId == ((Aircraft)ac).Subfleet.AirlineId;
                }

                if (string.IsNullOrEmpty(AircraftFilterText))
                {
                    return showAirlineOnly;
                }
                // Both conditions are evaluated, and an aircraft is shown only when the ident
                // matches and the airline check passed.
                return ((Aircraft)ac).Ident.ToUpperInvariant().Contains(AircraftFilterText.ToUpperInvariant()) & showAirlineOnly;
            };

            // Listeners are registered before the config check, so a config that arrives later
            // through the ConfigLoaded event is handled the same way as one already present.
            RegisterListeners();

            if (_appStateManager.Config != null)
            {
                ConfigLoaded(_appStateManager.Config);
            }
        }

        private void RegisterListeners()
        {
            // Button presses arrive as events with a bool payload that the handlers ignore.
            _events.GetEvent<BtnLoadFlightplan>().Subscribe(LoadFlightFromFile);
            _events.GetEvent<BtnStartFlight>().Subscribe(StartPirep);
            _events.GetEvent<FareEdited>().Subscribe(FareEdited);
            _events.GetEvent<FieldEdited>().Subscribe(PirepFieldEdited_Event);
            _events.GetEvent<ResetAndClearFlight>().Subscribe(ResetForm);

            _events.GetEvent<ConfigLoaded>().Subscribe(ConfigLoaded);

            // Validation stays off until the window reports that it has loaded.
            _events.GetEvent<WindowLoaded>().Subscribe(delegate(bool message) { IsValidationEnabled = true; });

            // LoadFlight awaits a SimBrief download, so it runs as an async handler on the UI
            // thread and can set bound properties directly.
            _events.GetEvent<LoadFlight>().Subscribe(async (Flight flight) =>
            {
                await LoadFlight(flight);
            }, ThreadOption.UIThread);

            // Resumes an existing Pirep into the form. Pirep is assigned first, so when the
            // Aircraft setter calls LoadAircraftFaresFromFlight it clears Fares and returns early.
            // LoadAircraftFaresFromPirep then refills the fares from the Pirep.
            _events.GetEvent<SetPirep>().Subscribe(pirep =>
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
                // These setters also write back into _appStateManager.Pirep when one is active.
                // The values written are the Pirep's own, so nothing changes.
                IgnoreLightsRules = Pirep.IgnoreLightsRules;
                PauseAtTod = Pirep.PauseAtTod;
                PauseAtDistance = Pirep.PauseTodDistance;

                LoadAircraftFaresFromPirep(pirep);
                // The Pirep's fields are shown only when the remote config defines fields at all.
                LoadFieldsFromConfig(pirep);
            }, ThreadOption.UIThread);

            // Airlines are sorted by name. The user's own airline is selected when the user is
            // known and that airline is in the list.
            _events.GetEvent<UpdateAirlines>().Subscribe((AirlineCollection airlines) =>
                {
                    Airlines = airlines.OrderBy(a => a.Name).ToList();
                    if (User == null)
                    {
                        return;
                    }

                    try
                    {
                        // First throws InvalidOperationException when the list is empty or holds
                        // no matching airline. That exception is caught below, so the current
                        // selection is kept in either case.
                        Airline = Airlines.First(a => a.RemoteId == User.Airline.RemoteId);
                    }
                    //
                    // if they delete their airline try to fall back to the default airline
                    // otherwise it will just be blank, if the list of airlines was previously loaded
                    //
                    catch (NullReferenceException ex)
                    {
                        // Reached when the user has no airline object. The first airline
                        // alphabetically is then used.
                        Log.Error("User is missing airline, was it deleted?");
                        Airline = Airlines.First();
                    }
                    catch (InvalidOperationException ex)
                    {
                        //
                        // ignore this, there are no airlines currently loaded
                        //
                    }
                }
                , ThreadOption.UIThread);

            // Replaces the aircraft list with the user's aircraft. The view and its grouping
            // update from the same collection.
            _events.GetEvent<UpdateUser>().Subscribe((User user) =>
                {
                    //
                    // show the user properties
                    //
                    User = user;

                    //
                    // show the aircraft list
                    //
                    AircraftList.Clear();
                    AircraftList.AddRange(User.Aircraft);
                }
                , ThreadOption.UIThread);

            _events.GetEvent<ChangeActionButton>().Subscribe((ActionButton action) =>
                {
                    // Both texts get the same description. ConnectButtonText is the one StartPirep
                    // checks.
                    ConnectButtonText = action.Description();
                    ActionButtonText = action.Description();
                }
                , ThreadOption.UIThread);

            _events.GetEvent<StateChanged>().Subscribe((PirepState text) =>
                {
                    FlightPhase = text.Description();
                    Log.Info("Setting flight phase to " + text.Description());
                }
                , ThreadOption.UIThread);

            // The running flight's time, as "2h 15m", on each tick of the app timer.
            _events.GetEvent<EmitTimerTick>().Subscribe(_ =>
                {
                    // FlightTime is treated as whole minutes with integer division, so 135 gives
                    // 135 / 60 = 2 and 135 % 60 = 15.
                    if (_appStateManager.Pirep != null)
                        TimeElapsed = $"{_appStateManager.Pirep.FlightTime / 60}h {_appStateManager.Pirep.FlightTime % 60}m";
                }
                , ThreadOption.UIThread);

            // This runs after every property change on this view model, not only the airport
            // fields, so the airport names, arrows and distance are recomputed on any edit.
            PropertyChanged += AcarsFormViewModel_PropertyChanged;
        }

        /// <summary>
        /// When free flights are disabled, the form turns read-only and shows the label. When TOD
        /// pause is disabled, the option is switched off and hidden. A later config does not undo
        /// either change.
        /// </summary>
        private void ConfigLoaded(RemoteConfig config)
        {
            if (config.DisableFreeFlights)
            {
                FreeFlightsDisabled = true;
                FreeFlightsLabel = Visibility.Visible;

                ReadOnly = true;
            }

            if (config.DisableTodPause)
            {
                PauseAtTod = false;
                ShowPauseAtTod = Visibility.Hidden;
            }

            // Called without a Pirep, this rebuilds Fields from the config's field list, replacing
            // whatever was shown, including fields added by a flight.
            LoadFieldsFromConfig();
        }

        /// <summary>
        /// Resolves both airport codes against the local airport database. It drives the name
        /// labels, the arrow flags and the distance text, and it switches TOD pause off on
        /// unsupported sims.
        /// </summary>
        private void AcarsFormViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            FsAirport departure = null, arrival = null;

            // Codes of two characters or fewer are not looked up and count as unknown.
            if (!string.IsNullOrEmpty(DepIcao) && DepIcao.Length > 2)
            {
                departure = _airportDatabase.Airports.FindById(DepIcao.ToUpper());
            }

            if (!string.IsNullOrEmpty(ArrIcao) && ArrIcao.Length > 2)
            {
                arrival = _airportDatabase.Airports.FindById(ArrIcao.ToUpper());
            }

            //
            // Departure
            //
            if (departure != null && !string.IsNullOrEmpty(departure.Name))
            {
                DepIcaoName = $"{departure.Name}";
                DptArrowVisible = true;
            }
            else
            {
                DepIcaoName = "";
                DptArrowVisible = false;
            }

            //
            // Arrival
            //
            if (arrival != null && !string.IsNullOrEmpty(arrival.Name))
            {
                ArrIcaoName = $"{arrival.Name}";
                ArrArrowVisible = true;
            }
            else
            {
                ArrIcaoName = "";
                ArrArrowVisible = false;
            }

            // True only when both airports resolved to a named entry.
            AnyArrowsShowing = DptArrowVisible && ArrArrowVisible;

            //
            // Distance
            //
            if (_flightPlan == null)
            {
                if (departure != null && arrival != null)
                {
                    var dist = departure.Location.DistanceFromInNauticalMiles(arrival.Location);
                    Distance = $"{Math.Round(dist, 2)}nm";
                }
                else
                {
                    Distance = "";
                }
            }
            else
            {
                Distance = $"{_flightPlan.Distance}nm";
            }

            // On that sim type the option is forced back off with an error message. That setter
            // raises a change which reruns this handler, and the second run finds PauseAtTod
            // false.
            if (PauseAtTod == true)
            {
                if(_appStateManager.Settings.SimType == SimType.MSFS2020)
                {
                    _appStateManager.ErrorMessage("TOD Pause not supported on MSFS because of an MSFS pause bug");
                    PauseAtTod = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Runs its checks in order: button state, free-flight rule, validation, airline, aircraft,
        /// then both airports in the database. The first failure shows a message and stops. On
        /// success it fills a Pirep and then either starts it or opens filing.
        /// </summary>
        private void StartPirep(bool a)
        {
            // The button also shows other actions during a flight. Presses in those states are
            // ignored here.
            if(ConnectButtonText != "Start Flight" && ConnectButtonText != "File Flight")
            {
                return;
            }

            if (FreeFlightsDisabled)
            {
                // With free flights disabled, the flight must have come from search or bids and
                // carry a remote id.
                if (_flight == null || string.IsNullOrEmpty(_flight.RemoteId))
                {
                    _appStateManager.ErrorMessage("Flight must be selected from search or bids");
                    return;
                }
            }

            // Validation is forced on here in case the window-loaded event has not enabled it yet.
            IsValidationEnabled = true;
            ValidateProperties();

            if (HasErrors)
            {
                var errorText = "";
                // Raising each failing property name lets the bound controls show their error.
                // Only the first message per property goes into the dialog text.
                foreach (var err in GetAllErrors())
                {
                    RaisePropertyChanged(err.Key);
                    errorText = errorText + Environment.NewLine + err.Value[0];
                }

                _appStateManager.ErrorMessage("Please correct the errors: " + errorText);
                return;
            }

            Airline airline = Airline;
            if (airline == null)
            {
                _appStateManager.ErrorMessage("You must select an airline");
                return;
            }

            Aircraft aircraft = Aircraft;
            if (aircraft == null)
            {
                _appStateManager.ErrorMessage("You must select an aircraft");
                return;
            }

            // The airport validator has already passed, but the airport must also exist in the
            // scanned scenery database to be used.
            FsAirport departure = _airportDatabase.Airports.FindById(DepIcao.ToUpper());
            if (departure == null)
            {
                _appStateManager.ErrorMessage("The departure airport is unknown, you might need to re-scan the scenery");
                return;
            }

            FsAirport arrival = _airportDatabase.Airports.FindById(ArrIcao.ToUpper());
            if (arrival == null)
            {
                _appStateManager.ErrorMessage("The arrival airport is unknown, you might need to re-scan the scenery");
                return;
            }

            var initNoPirep = false;
            Pirep pirep;

            // An active Pirep is updated in place, so pressing the button mid-flight pushes the
            // form's edits into the running flight. Otherwise a new Pirep is built.
            if(_appStateManager.Pirep != null)
            {
                pirep = _appStateManager.Pirep;
            }
            else
            {
                pirep = new Pirep();
                initNoPirep = true;
            }

            pirep.SimType = _appStateManager.Settings.SimType;
            // The data buffer is told the sim type before anything else is filled in.
            pirep.DataBuffer.SetSimType(pirep.SimType);

            pirep.Airline = airline;
            pirep.Aircraft = aircraft;
            pirep.FlightId = FlightId;
            pirep.FlightNumber = FlightNumber;
            pirep.FlightType = FlightType;
            pirep.RouteLeg = RouteLeg;
            pirep.RouteCode = RouteCode;
            pirep.FsDepartureAirport = departure;
            pirep.FsArrivalAirport = arrival;
            pirep.Notes = Notes;
            // An unset flight level of 0 is stored as 10. Any other value is kept as entered.
            pirep.FlightLevel = FlightLevel == 0 ? 10 : FlightLevel;
            pirep.IgnoreLightsRules = IgnoreLightsRules;
            pirep.PauseAtTod = PauseAtTod;
            pirep.PauseTodDistance = PauseAtDistance;
            pirep.UseRealTime = _appStateManager.Config.UseRealTime;

            // Fares and fields are copied in the same way as on live edits, merging into whatever
            // the Pirep already holds.
            SaveAircraftFaresToPirep(pirep);
            SaveFieldsToPirep(pirep);

            // Only a new Pirep gets an initial state, the chosen flight, a flight plan and the app
            // version field. A resumed Pirep keeps its own.
            if (initNoPirep)
            {
                pirep.State = PirepState.Initialized;
                pirep.Flight = _flight;

                if (_flightPlan != null)
                {
                    Log.Info("Found loaded flight plan, adding to PIREP");
                    pirep.FlightPlan = _flightPlan;
                    pirep.Route = _flightPlan.Route;
                }
                else
                {
                    Log.Info("No flight plan found, adding in generic");
                    // With no loaded plan, a plan is built from just the two airports, and the
                    // route is taken from the form's text.
                    pirep.FlightPlan = new FlightPlan(departure, arrival);
                    pirep.Route = Route;
                }

                // The release type is appended in brackets only when IsRelease() is true.
                var preRelease = Configuration.Values.App.IsRelease() ? " (" + Configuration.Values.App.ReleaseType + ")" : "";
                var appVersion = Utils.Version.GetVersion() + preRelease;
                pirep.SetField("Version", appVersion);
            }

            // Filing switches to the PIREP tab and opens the summary window instead of calling the
            // controller. The fields have already been written into the Pirep above.
            if (ConnectButtonText == "File Flight")
            {
                _events.GetEvent<ChangeTab>().Publish(SelectedTab.PirepTab);
                _events.GetEvent<SummaryWindowState>().Publish(true);
            }
            else
            {
                _pirepController.StartPirep(pirep, false);
            }
        }

        /// <summary>
        /// Keeps the active Pirep's fares in step with each edit. Without an active Pirep, edits
        /// wait for StartPirep.
        /// </summary>
        private void FareEdited(bool a)
        {
            if (_appStateManager.Pirep != null)
            {
                SaveAircraftFaresToPirep(_appStateManager.Pirep);
            }
        }

        /// <summary>
        /// Same as FareEdited, but for the custom PIREP fields.
        /// </summary>
        private void PirepFieldEdited_Event(bool a)
        {
            if (_appStateManager.Pirep != null)
            {
                SaveFieldsToPirep(_appStateManager.Pirep);
            }
        }

        /// <summary>
        /// Parses each fare's text Value into Count and merges it into the Pirep by RemoteId,
        /// adding missing fares and updating the count of existing ones. Fares with no name or no
        /// value are skipped.
        /// </summary>
        private void SaveAircraftFaresToPirep(Pirep pirep)
        {
            if (pirep == null)
            {
                return;
            }

            foreach (var fare in Fares)
            {
                if (string.IsNullOrEmpty(fare.Name) || fare.Value == null)
                {
                    continue;
                }

                try
                {
                    // "12" becomes 12. Text such as "12a" fails to parse, which shows an error and
                    // stops the loop, so fares before it are saved and those after it are not.
                    fare.Count = int.Parse(fare.Value);
                }
                catch
                {
                    _appStateManager.ErrorMessage("Fare for " + fare.Name + " is not a number");
                    return;
                }

                Log.Info($"Saving fare to PIREP, name={fare.Name}, count={fare.Count}");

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

        /// <summary>
        /// Fares is always cleared first, so every early return below leaves the fare list empty.
        /// </summary>
        private void LoadAircraftFaresFromFlight()
        {
            Fares.Clear();

            if (Aircraft == null || Aircraft.Fares == null || Aircraft.Fares.Count == 0)
            {
                return;
            }

            // For a resumed Pirep the fares come from LoadAircraftFaresFromPirep instead, which
            // SetPirep calls after setting the aircraft.
            if (Pirep != null)
            {
                // if it's coming from an existing pirep
                // don't try to override
                return;
            }

            foreach (var fare in Aircraft.Fares)
            {
                Log.Info("Loading fares, name=" + fare.Name);
                if(string.IsNullOrEmpty(fare.Name) || string.IsNullOrWhiteSpace(fare.Name))
                {
                    Log.Debug("Fare with blank/empty name, skipping");
                    continue;
                }

                // A count preset on the aircraft's fare is kept. The load factor only fills in
                // fares whose count is 0, and only for a chosen flight with a positive load
                // factor.
                int count = fare.Count;

                if (_flight != null && _flight.LoadFactor > 0)
                {
                    //
                    // adjust based on the flight's paxload factor
                    //
                    Log.Info($"Using fare with a load factor, {_flight.LoadFactor}, " +
                        $"variance={_flight.LoadFactorVariance}");
                    if (count == 0)
                    {
                        //
                        // calculate from loadfactor
                        //
                        var rnd = new Random();

                        // Load factor and variance are percentages; e.g. factor 80, variance 10
                        // draws from 70 up to 90, since the upper bound of Random.Next is
                        // exclusive and the +1 makes 90 reachable. The draw never goes below 0.
                        var lower_bound = Math.Max(0, (int)(_flight.LoadFactor - _flight.LoadFactorVariance));

                        var upper_bound = (int)(_flight.LoadFactor + _flight.LoadFactorVariance + 1);
                        // This swap only happens when variance is negative enough. Factor 80 with
                        // variance -50 gives bounds 130 and 31, so the draw falls back to Next(50,
                        // 100), which yields 50 to 99.
                        if(lower_bound > upper_bound)
                        {
                            lower_bound = 50;
                            upper_bound = 100;
                        }

                        var randInt = rnd.Next(lower_bound, upper_bound);

                        // Factor 95 with variance 10 gives Next(85, 106). Draws of 101 to 105 are
                        // capped at 100, so the load never exceeds full.
                        if(randInt > 100)
                        {
                            randInt = 100;
                        }

                        var percent = randInt / 100.0;

                        // Capacity 180 at a draw of 85 gives Math.Round(180 * 0.85) = 153
                        // passengers.
                        count = (int)Math.Round(fare.Capacity * percent);
                    }

                    // Capacity capping happens only in the load-factor branch. Without a load
                    // factor, a preset count above capacity is kept as is.
                    if (count > fare.Capacity)
                    {
                        count = fare.Capacity;
                    }
                }

                // Value is the editable text shown in the grid. It is parsed back into Count by
                // SaveAircraftFaresToPirep.
                fare.Value = $"{count}";
                fare.Count = count;

                Log.Info($"Setting fare {fare.Name}, count={fare.Count}");
                Fares.Add(fare);
            }
        }

        /// <summary>
        /// Shows the resumed Pirep's fares exactly as stored, with no load-factor calculation.
        /// </summary>
        private void LoadAircraftFaresFromPirep(Pirep pirep)
        {
            Fares.Clear();

            Log.Info("Resuming pirep " + pirep.RemoteId + ", adding fares");

            foreach (var fare in pirep.Fares)
            {
                Log.Info($"Adding fare {fare.Name}={fare.Count}");
                Fares.Add(fare);
            }
        }

        /// <summary>
        /// With a Pirep, the form shows that Pirep's fields. Without one, it shows the config's
        /// field list. Either way, the panel is hidden and left empty when the config defines no
        /// fields.
        /// </summary>
        private void LoadFieldsFromConfig(Pirep pirep = null)
        {
            Fields.Clear();

            var config = _appStateManager.Config;

            if(config.Fields == null || config.Fields.Count == 0)
            {
                PirepFieldsVisibility = Visibility.Hidden;
                return;
            }

            var source = (pirep is null) ? config.Fields : pirep.PirepFields;

            PirepFieldsVisibility = Visibility.Visible;

            foreach (var field in source)
            {
                Fields.Add(field);
            }
        }

        /// <summary>
        /// Merges the form's fields into the Pirep by name. Unknown names are added, and existing
        /// ones take the new value and are marked not exported, so the changed value is picked up
        /// again.
        /// </summary>
        private void SaveFieldsToPirep(Pirep pirep = null)
        {
            if (pirep == null)
            {
                return;
            }

            foreach (var field in Fields)
            {
                Log.Info("User field '" + field.Name + "' to '" + field.Value);

                var pirepField = pirep.PirepFields[field.Name];

                if (pirepField == null)
                {
                    pirep.PirepFields.Add(field);
                }
                else
                {
                    pirepField.Value = field.Value;
                    //
                    // since the value was changed, mark as not exported
                    //
                    pirepField.Exported = false;
                }
            }
        }

        /// <summary>
        /// Asks for a plan file, loads it, and copies its airports, route and cruise altitude into
        /// the form. The airport changes retrigger the distance, which now comes from the plan.
        /// Errors are logged, and the dialog is disposed in every case.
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

                // The result is assigned before the null check, so a failed load also drops any
                // previously loaded plan.
                _flightPlan = _flightService.LoadFlightPlanFromFile(ofd.FileName);
                if(_flightPlan == null)
                {
                    _appStateManager.ErrorMessage("Error loading flight plan, please see logs");
                    return;
                }

                DepIcao = _flightPlan.DepartureAirportICAO;
                ArrIcao = _flightPlan.ArrivalAirportICAO;
                AltIcao = _flightPlan.AltICAO;
                Route = _flightPlan.Route;
                // The cruise altitude is cast to int, which drops any fraction.
                FlightLevel = (int)_flightPlan.CruiseAlt;

                _events.GetEvent<FlightPlanLoaded>().Publish(_flightPlan);

                AppCenterUtil.TrackEvent("Flightplan Loaded", "Type", _flightPlan.FlightPlanType.Description());
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                ofd.Dispose();
            }
        }

        /// <summary>
        /// Copies a flight from search or bids into the form. When the flight has SimBrief data,
        /// the plan and subfleet fares from SimBrief take priority. It then fills the aircraft
        /// list, swaps in the flight's custom fields and recomputes the fares.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFlight(Flight flight)
        {
            if (flight == null)
            {
                return;
            }
            else if(Airlines == null || Airlines.Count == 0)
            {
                Airlines = new List<Airline>() { flight.Airline };
            }

            Log.Info("Loading flight, ID=" + flight.RemoteId);
            // Stored before the setters run, so the aircraft filter and
            // LoadAircraftFaresFromFlight see a flight-based, not a free, flight.
            _flight = flight;

            // Find returns null when the flight's airline is not in the list, leaving no airline
            // selected.
            Airline = Airlines.Find(al => al.RemoteId == flight.Airline.RemoteId);
            FlightNumber = flight.FlightNumber.ToString();
            FlightId = flight.RemoteId;
            FlightType = flight.FlightType;
            RouteCode = flight.RouteCode;
            RouteLeg = flight.RouteLeg;
            DepIcao = flight.DepartureICAO;
            ArrIcao = flight.ArrivalICAO;
            AltIcao = flight.AltICAO;
            Route = flight.Route;
            FlightLevel = flight.Level;

            if (flight.SimBrief != null)
            {
                Log.Info("Loading flight plan from Simbrief, SimBrief.ID=" + flight.SimBrief.Id);

                try
                {
                    // A download failure shows its message and returns, so the aircraft list,
                    // fields and fares are not updated for this flight.
                    _flightPlan = await _flightService.LoadFromSimbrief(flight.SimBrief);
                }
                catch(Exception e)
                {
                    _appStateManager.ErrorMessage(e.Message);
                    return;
                }

                if (_flightPlan != null)
                {
                    // The SimBrief plan's airports, route and level replace the values just copied
                    // from the flight.
                    DepIcao = _flightPlan.DepartureAirportICAO;
                    ArrIcao = _flightPlan.ArrivalAirportICAO;
                    AltIcao = _flightPlan.AltICAO;
                    Route = _flightPlan.Route;
                    FlightLevel = (int)_flightPlan.CruiseAlt;

                    _events.GetEvent<FlightPlanLoaded>().Publish(_flightPlan);

                    AppCenterUtil.TrackEvent("Flightplan Loaded", "Type",
                        FlightPlanType.SimBrief.Description());
                }
                else
                {
                    _appStateManager.ErrorMessage("Error loading SimBrief flightplan, see logs");
                }

                // Every aircraft in the SimBrief subfleet gets that subfleet's fares, and the
                // flight's subfleets are replaced with just this one.
                if (flight.SimBrief.Subfleet != null && flight.SimBrief.Subfleet.Aircraft != null)
                {
                    // use the subfleet fares
                    flight.SimBrief.Subfleet.Aircraft.ForEach(a =>
                    {
                        a.Fares = flight.SimBrief.Subfleet.Fares;
                    });

                    flight.Subfleets = new List<Subfleet>() { flight.SimBrief.Subfleet };
                }
                else
                {
                    Log.Info("Simbrief " + flight.SimBrief.Id +
                        " missing subfleet information, skipping");
                }
            }

            //
            // fill out the aircraft list
            //
            if (flight.Aircraft == null || flight.Aircraft.Count == 0)
            {
                _appStateManager.InAppNotifier.Warning("There are no aircraft available for this flight");
            }
            else
            {
                AircraftList.Clear();
                AircraftList.AddRange(flight.Aircraft);

                // A single aircraft is selected automatically, and its setter loads the fares
                // straight away.
                if (AircraftList.Count == 1)
                {
                    Aircraft = AircraftList[0];
                }
            }

            //
            // Load custom fields
            //
            if (Fields == null)
            {
                Fields = new ObservableCollection<PirepField>();
            }

            // Flight fields are appended to the current list, in place of the previous flight's.
            foreach (var stale in Fields.Where(f => f.FromFlight).ToList())
            {
                Fields.Remove(stale);
            }

            if (flight.Fields != null && flight.Fields.Count > 0)
            {
                foreach(var field in flight.Fields)
                {
                    Log.Info("Loading fields from flight, name=" + field.Key
                        + ", value=" + field.Value);

                    // Fields added here are tagged FromFlight, so the next LoadFlight removes them
                    // before adding its own.
                    var f = new PirepField();
                    f.Name = field.Key;
                    f.Value = field.Value;
                    f.FromFlight = true;

                    Fields.Add(f);
                }
            }


            // Fares are rebuilt explicitly because the Aircraft setter only runs when a single
            // aircraft was auto-selected. An aircraft chosen earlier now gets fares based on this
            // flight's load factor.
            LoadAircraftFaresFromFlight();
            _appStateManager.InAppNotifier.Info("Flight " + flight.Ident + " Loaded");
        }

        /// <summary>
        /// Returns the form to a blank free-flight state. It drops the chosen flight, the loaded
        /// plan and both the local and the app-wide Pirep, so the next start builds a new Pirep.
        /// </summary>
        private void ResetForm(bool a)
        {
            _flight = null;
            _flightPlan = null;
            Pirep = null;
            _appStateManager.Pirep = null;

            // Editing is re-enabled regardless of config. StartPirep still checks
            // FreeFlightsDisabled on its own.
            ReadOnly = false;
            ConnectButtonText = "Start Flight";

            if (!string.IsNullOrEmpty(FlightNumber))
            {
                FlightNumber = "";
            }
            if (!string.IsNullOrEmpty(DepIcao))
            {
                DepIcao = "";
            }
            if (!string.IsNullOrEmpty(ArrIcao))
            {
                ArrIcao = "";
            }
            if (!string.IsNullOrEmpty(AltIcao))
            {
                AltIcao = "";
            }
            if (!string.IsNullOrEmpty(Route))
            {
                Route = "";
            }

            FlightId = "";
            FlightType = "J";
            RouteCode = "";
            RouteLeg = "";

            // The aircraft list goes back to the user's own aircraft, replacing a flight's list.
            if (_appStateManager.User?.Aircraft != null)
            {
                AircraftList.Clear();
                AircraftList.AddRange(_appStateManager.User.Aircraft);
            }

            // Fares are emptied, but custom Fields are left as they are.
            Fares?.Clear();

            // The state machine is told about the reset only after the form has been cleared.
            _events.GetEvent<StateMachineFire>().Publish(Triggers.FormReset);
        }
    }
}
