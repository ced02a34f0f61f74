/*
 * Drives one flight report from start to filing: it checks the simulator setup, connects through
 * the sim manager, verifies the start position, and hands tracking over to the state machine and
 * periodic data requests. Aggregator events route the resume, complete, cancel, file and sim
 * start-data actions into these methods. StartPirep stores the report and the resume flag in
 * fields that StartRequestDataReceived reads later, so start data that arrives before StartPirep
 * has run is rejected. Completion pushes a final update, stops the sim manager and switches the UI
 * to filing, and FileReport validates the report before submitting it and deleting the local copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using Acars.AirportDatabase;
using Acars.ConfigMap;
using Acars.Events;
using Acars.Models;
using Acars.Services;
using Acars.SimClient;
using Acars.SimClient.Features;
using Acars.StateMachine;
using AcarsLib.Enums;
using AcarsLib.Errors;
using AcarsLib.Lib;
using AcarsLib.SimObjects;
using AcarsLib.Utils;
using Acars.Utils;
using ModernWpf;
using NLog;
using Prism.Events;
using Prism.Mvvm;
using Acars.ApiClient;
using AcarsLib.Enums.Extensions;
using static Acars.Configuration;
using Version = System.Version;

namespace Acars.Controllers
{
    public class PirepController : BindableBase, IPirepController
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly AirportDatabase.AirportDatabase _airportDatabase;
        private readonly AppStateManager _appStateManager;
        private readonly IApiClient _apiClient;
        private readonly IEventAggregator _events;
        private readonly ISimManager _simManager;
        private readonly IStateMachine _stateMachine;
        private readonly PirepService _pirepService;
        /// <summary>
        /// The report being started or resumed; StartPirep sets it and the start-data handler reads
        /// it.
        /// </summary>
        private Pirep _pirep;
        private object _lock;

        /// <summary>
        /// StartPirep builds a new one on each start around fresh aircraft features, and the
        /// start-data handler passes it to the sim manager again.
        /// </summary>
        private ConfigMap.ConfigMap _configMap;
        public System.Timers.Timer DataTimer;
        /// <summary>
        /// True while the current start is a resume; it lets a failed connection continue and sends
        /// the start-data handler into its resume branch.
        /// </summary>
        private bool _resumingFlight;

        public PirepController(
            AirportDatabase.AirportDatabase airportDatabase,
            AppStateManager appStateManager,
            IEventAggregator events,
            ISimManager simManager,
            IStateMachine stateMachine,
            PirepService pirepService,
            IApiClient apiClient
        )
        {
            _airportDatabase = airportDatabase;
            _appStateManager = appStateManager;
            _events = events;
            _simManager = simManager;
            _pirepService = pirepService;
            _apiClient = apiClient;
            _stateMachine = stateMachine;

            _events.GetEvent<AcarsDataUpdate>();

            _events.GetEvent<ControllerResumeFlight>().Subscribe(ResumePirep);
            _events.GetEvent<ControllerFlightComplete>().Subscribe(FlightComplete);
            _events.GetEvent<ControllerCancelFlight>().Subscribe(CancelPirep);
            _events.GetEvent<StartRequest>().Subscribe(async request => { await StartRequestDataReceived(request); });
            
            _events.GetEvent<ControllerFileReport>().Subscribe(async pirep =>
            {
                await FileReport(pirep);
            });
            
        }

        /// <summary>
        /// Makes a report current: it stores the report in app state, initializes the state
        /// machine, replays the display logs and publishes the report with its data and state. A
        /// report in AwaitingResume starts the state machine from its PreviousState instead.
        /// </summary>
        private void SetPirep(Pirep pirep)
        {
            var addLog = _events.GetEvent<AddLog>();
            _appStateManager.Pirep = pirep;
            var initState = pirep.State == PirepState.AwaitingResume ? pirep.PreviousState : pirep.State;
            _stateMachine.Initialize(pirep.Features, initState, _resumingFlight);

            foreach (var item in pirep.DisplayLogs)
            {
                addLog.Publish(item);
            }

            _events.GetEvent<SetPirep>().Publish(pirep);
            // Skipped when the report has no data yet, so subscribers never receive null here.
            if (pirep.AcarsData != null) _events.GetEvent<AcarsDataUpdate>().Publish(pirep.AcarsData);
            _events.GetEvent<StateChanged>().Publish(_appStateManager.Pirep.State);
        }

        /// <summary>
        /// Dispatches on the exact button caption, and an unknown caption does nothing. Start and
        /// cancel only publish events, while end and file first require the current report to have
        /// data.
        /// </summary>
        public void ActionButtonEventHandler(string actionButtonText)
        {
            Log.Info("Handling action button, val=" + actionButtonText);
            switch (actionButtonText)
            {
                case "Start Flight":
                    _events.GetEvent<BtnStartFlight>().Publish(true);
                    break;
                case "Cancel Flight":
                    _events.GetEvent<UserConfirmCancellation>().Publish(true);
                    break;
                case "End Flight":
                {
                    if (_appStateManager.Pirep?.AcarsData == null) return;

                    // Ending in the air is refused with a message; only on the ground is the state
                    // machine fired with Arrived.
                    if (!_appStateManager.Pirep.AcarsData.OnGround)
                    {
                        _appStateManager.MessageBox("", "You must be on the ground to stop");
                        return;
                    }

                    _events.GetEvent<StateMachineFire>().Publish(Triggers.Arrived);
                    break;
                }
                case "File Flight":
                {
                    if (_appStateManager.Pirep == null || _appStateManager.Pirep.AcarsData == null) return;

                    _events.GetEvent<ControllerFileReport>().Publish(_appStateManager.Pirep);
                    break;
                }
            }
        }


        /// <summary>
        /// Begins or resumes tracking in a fixed order. The MSFS module check, report init and
        /// airport loads come before any connection. A report already in Arrived goes straight to
        /// completion. Otherwise the sim is configured, connected and asked for its start data, and
        /// the reply reaches StartRequestDataReceived through the StartRequest event.
        /// </summary>
        public void StartPirep(Pirep pirep, bool resumingFlight = false)
        {
            _pirep = pirep;
            _resumingFlight = resumingFlight;

            // Only MSFS2020 reports check the FSUIPC WASM module, and any failure aborts the start
            // with its message shown.
            if (pirep.SimType == SimType.MSFS2020)
            {
                // check the fsuipc module
                try
                {
                    CheckMSFSLVarModule();
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                    _appStateManager.ErrorMessage(ex.Message);
                    return;
                }
            }

            _pirep.Init();
            // Loads both route airports before any position check runs.
            _airportDatabase.LoadForAirport(_pirep.FsDepartureAirport);
            _airportDatabase.LoadForAirport(_pirep.FsArrivalAirport);

            // An already arrived report is made current and passed to FlightComplete without
            // touching the simulator.
            if (_pirep.State == PirepState.Arrived)
            {
                Log.Info("PIREP in arrived state, skipping start");
                SetPirep(_pirep);
                FlightComplete(_pirep);
                return;
            }

            Log.Info("Starting PIREP, sim type=" + _pirep.SimType.Description());
            // Each start gets new aircraft features and a config map built for this sim type
            // around them, replacing those from any earlier start.
            var features = new AircraftFeatures();
            _pirep.AircraftFeatures = features;

            _configMap = new ConfigMap.ConfigMap(_pirep.SimType, features);
            _simManager.SetConfigMapper(_configMap);
            // Retry stays off during the first attempt and is switched on only after a connection
            // or startup failure.
            _simManager.SetRetry(false);

            var connectErrorReason = "unk";
            try
            {
                _simManager.ConfigureSim(_pirep.SimType, _pirep.AircraftFeatures);
            }
            catch (FileNotFoundException ex)
            {
                Log.Error("StartException: FileNotFoundException: " + ex.Message, ex);
            }
            catch (ConfigMapException ex)
            {
                _appStateManager.ErrorMessage("Error reading ConfigMap file: " + ex.Message);
                return;
            }

            // Only X-Plane 12 uses the address from settings; other sims connect with an empty
            // string.
            var connectionString = "";
            if (_pirep.SimType == SimType.XPLANE12)
                connectionString = _appStateManager.Settings.XPlaneConnectionAddress;

            bool connected;
            try
            {
                connected = _simManager.Connect(connectionString, true);
            }
            catch (SimClientError ex)
            {
                connected = false;
                connectErrorReason = ex.Message;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                connected = false;
                connectErrorReason = ex.Message;
            }

            // A failed connection ends a new start, but a resume goes on to the startup step with
            // retry enabled.
            if (!connected)
            {
                _appStateManager.ErrorMessage("Connection to simulator failed: (" + connectErrorReason + ")");
                _simManager.SetRetry(true);

                // we can keep going if resuming
                if (!_resumingFlight) return;
            }

            try
            {
                // A new start always asks the sim for start data. A resume does so only when
                // SendStartupRequestOnResume is set; otherwise it feeds the report's saved
                // Features straight into the handler without awaiting its task.
                if (_resumingFlight == false)
                    _simManager.StartupRequest();
                else
                {
                    // The plugins and simconnect api return so much different data is unreliable at times
                    // adding config entriy to always send restartup request on resume as an override.
                    if (Values.App.SendStartupRequestOnResume)
                    {
                        Log.Trace("Sending startup request on resume" );
                        _simManager.StartupRequest();
                    }
                    else
                    {
                        Log.Trace("Skipping startup request on resume");

                        // just send locally the initial flight features
                        StartRequestDataReceived(_pirep.Features);
                    }
                }
            }
            catch (SimClientError ex)
            {
                _appStateManager.ErrorMessage("Connection to simulator failed: " + ex.Message);
                _simManager.SetRetry(true);
            }
        }

        /// <summary>
        /// Handles the sim's start data on both paths. A new start (Boarding and not resuming) must
        /// be unpaused, on the ground and at the departure airport, and is then prefiled with the
        /// server before the report is filled in. Any other case restarts the flight timer. Both
        /// paths then reconcile the aircraft title, save the report, make it current and start
        /// periodic data requests.
        /// </summary>
        private async Task StartRequestDataReceived(AcarsStartRequest startRequest)
        {
            // IMPORTANT - I know this logic seems reversed, but we handle this request
            // on resume and start flight. To make the code easier to read, I am reversing
            // the logic for a start, and doing a bit of a preload for resume.

            if (startRequest == null || _pirep == null)
            {
                _appStateManager.ErrorMessage("Error starting ACARS, try again");
                return;
            }

            // An empty or missing airport database blocks both new starts and resumes.
            if (_airportDatabase?.Airports == null || _airportDatabase.Airports.Count == 0)
            {
                _appStateManager.ErrorMessage(
                    "Airport database not properly loaded, please rescan scenery and restart ACARS");
                return;
            }


            if (_pirep.State == PirepState.Boarding &&
                _resumingFlight == false)
            {
                if (startRequest.Paused)
                {
                    _appStateManager.ErrorMessage("The sim must be running and not paused in order to start!");
                    return;
                }

                if (startRequest.OnGround == false)
                {
                    _appStateManager.ErrorMessage("You must be on the ground to start");
                    return;
                }

                // Compares the sim-reported position with DepartureIcao; each failed check returns
                // before the server is contacted.
                var onRequestedGround = _airportDatabase.IsAtAirport(_pirep.DepartureIcao, startRequest.FsLatLon);

                if (!onRequestedGround)
                {
                    _appStateManager.ErrorMessage("Not detected at " + _pirep.DepartureIcao +
                                                  ", please move your aircraft");
                    return;
                }

                // file the pirep
                try
                {
                    // Prefiling happens only after every local check passes, and a PrefileError
                    // leaves the method before the report is saved.
                    await _pirepService.StartPirep(_pirep);
                }
                catch (PrefileError ex)
                {
                    _appStateManager.ErrorMessage("Error prefiling, \"" + ex.Message + "\"");
                    return;
                }

                _pirep.StartedWithBrakes = startRequest.ParkBrake;
                Log.Info(startRequest.ParkBrake ? "Starting with brakes on" : "Starting with brakes off");

                if (startRequest.AircraftType == AircraftType.Helicopter)
                {
                    Log.Info("Detected helicopter");
                }
                
                // From here the start data is the report's Features, so on a new start the later
                // title comparison always sees equal titles.
                _pirep.Features = startRequest;
                _pirep.StartTime = startRequest.DateTime;

                _airportDatabase.SetReferenceLocation(startRequest.FsLatLon, 0, 0);
                
                _appStateManager.AddLog(_pirep.FsDepartureAirport + " to " + _pirep.FsArrivalAirport);
                _appStateManager.AddLog(FormattableString.Invariant($"Distance: {_pirep.PlannedDistance}mi"), false);
                _appStateManager.AddLog($"Simulator time is {startRequest.DateTime}", false);

                _pirep.SetField("Simulator", _appStateManager.Settings.SimType.Description());
                
                if (_pirep.IgnoreLightsRules)
                {
                    _pirep.SetField("Ignore Light Rules", "Yes");
                }
                AppCenterUtil.TrackEvent("Flight Started", "Simulator", _pirep.SimType.Description());
            }
            else
            {
                // resuming, start the flight timer
                _pirep.TimeTracker.Start();

                // When earlier reports exist, the log shows the distance from the last one,
                // rounded to two places; for example, 1.234 logs as 1.23.
                if (_pirep.Acars.Count > 0)
                {
                    // ^1 indexes the last report in the list.
                    var prevReport = _pirep.Acars[^1];
                    var distFromLast = _pirep.Features.FsLatLon.DistanceFromInNauticalMiles(prevReport.AcarsData.FsLatLon);
                    _appStateManager.AddLog(FormattableString.Invariant($"Resuming, distance from last report: {Math.Round(distFromLast, 2)}mi"), false);
                }
            }

            _pirep.IsResuming = _resumingFlight;

            // ONLY log a message if they switched aircraft
            if (_pirep.Features == null)
            {
                _pirep.Features = startRequest;
            }
            else if (startRequest.Title != _pirep.Features.Title)
            {
                _appStateManager.AddLog(
                    "Aircraft for resume is different, original: " + _pirep.Features.Title + ", new: " +
                    startRequest.Title);
                _pirep.Features.Title = startRequest.Title;
            }

            _simManager.SetConfigMapper(_configMap);

            _pirep.AircraftFeatures.Title = _pirep.Features.Title;
            // Flap configurations are loaded by aircraft ICAO and the settled title, so a switched
            // aircraft gets its own configurations.
            _pirep.AircraftFeatures.LoadFlapsConfigurations(_pirep.Aircraft.Icao, _pirep.Features.Title, "");

            // Saved before it is made current and before any data requests begin.
            _pirepService.Save(_pirep);
            SetPirep(_pirep);

            // The report's data id counter is restored before requests are configured, and the
            // state is set to Running before the requests start.
            _simManager.SetDataIdCounter(_pirep.DataIdCounter);
            _simManager.ConfigureDataRequest(startRequest);
            _simManager.AcarsState = AcarsStates.Running;
            _simManager.StartDataRequests();
            _events.GetEvent<ChangeTab>().Publish(SelectedTab.Acars);
            _events.GetEvent<ChangeActionButton>().Publish(ActionButton.EndFlight);
            _events.GetEvent<StateChanged>().Publish(_pirep.State);
            _appStateManager.DiscordClient.SetStatus(_appStateManager.Pirep);
        }

        /// <summary>
        /// Checks the FSUIPC WASM module. A missing folder, a missing or empty manifest, or a
        /// version below the configured minimum throws with a user-facing message that StartPirep
        /// shows. A manifest that cannot be opened or parsed is only logged, and the check passes.
        /// </summary>
        public void CheckMSFSLVarModule()
        {
            var lvarModulePath = AirportDatabase.AirportDatabase.LVarModulePath;
            if (!Directory.Exists(lvarModulePath))
            {
                throw new Exception("LVar Module Missing, please download it from FSUIPC.com");
            }

            var wasmManifest = lvarModulePath / "manifest.json";
            if (!File.Exists(wasmManifest))
            {
                throw new Exception("FSUIPC WASM module not installed, please download it from FSUIPC.com");
            }

            Dictionary<string, object> jsonObj;
            Version localInstalledVersion;
            try
            {
                using var fs = File.Open(wasmManifest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                jsonObj = JsonSerializer.Deserialize<Dictionary<string, object>>(fs);
            }
            catch (Exception ex)
            {
                Log.Error("Error reading manifest.json: " + ex.Message);
                return;
            }

            if (jsonObj == null || jsonObj.Count == 0)
            {
                throw new Exception("Error reading FSUIPC WASM manifest file, please reinstall from fsuipc.com");
            }

            // System.Version compares component by component, so "0.9.5" is below "1.0.0" and
            // throws, while "1.0.1" passes. A two-part "1.0" also counts as below "1.0.0", because
            // its missing build is -1. A missing package_version key throws KeyNotFoundException,
            // which StartPirep reports in the same way.
            var minRequiredVersion = new Version(Values.Sim.MsFs.LVarModuleVersion);
            localInstalledVersion = new Version(Convert.ToString(jsonObj["package_version"]) ?? string.Empty);
            if (localInstalledVersion < minRequiredVersion)
            {
                throw new Exception(
                    $"The FSUIPC WASM module is out of date, minimum {minRequiredVersion} is required, please update from fsuipc.com");
            }
        }

        // subscription for resuming a pirep
        public void ResumePirep(Pirep pirep)
        {
            // Logs the state being resumed and reuses StartPirep with the resume flag set.
            _appStateManager.AddLog("Resuming flight, in state: " + pirep.State.Description(), false);
            StartPirep(pirep, true);
        }

        // subscription for cancelling a PIREP
        public async void CancelPirep(Pirep pirep)
        {
            // The sim manager stops before the server cancel, so a failed cancel leaves tracking
            // stopped but keeps the local report and the UI as they were.
            _simManager.Stop();
            try
            {
                await _apiClient.PirepCancel(pirep);
            }
            catch (Exception ex)
            {
                _appStateManager.MessageBox("Error","There was an error cancelling: " + ex.Message + ", contact your VA admin");
                return;
            }

            // The local copy is deleted and the UI reset to the dashboard only after the server
            // accepts the cancel.
            _pirepService.Delete(pirep);
            _appStateManager.Pirep = null;
            _events.GetEvent<ResetAndClearFlight>().Publish(true);
            // change back the tab

            _events.GetEvent<ChangeTab>().Publish(SelectedTab.Dashboard);
            _events.GetEvent<ChangeActionButton>().Publish(ActionButton.StartFlight);
        }

        // subscription for when the flight is completed
        public async void FlightComplete(Pirep pirep)
        {
            // The ground check applies only when the report is not already in Arrived.
            if (pirep.State != PirepState.Arrived && pirep.AcarsData.OnGround == false)
            {
                _appStateManager.MessageBox("", "You must be on the ground to stop");
                return;
            }

            // send the PIREP one last time to make sure it's up to date on the server
            try
            {
                // If this final update fails, tracking keeps running and the UI is unchanged, so
                // the user can try again.
                await _apiClient.PirepUpdate(pirep);
            }
            catch (Exception ex)
            {
                _appStateManager.MessageBox("Error", "There was an error updating this PIREP: " + ex.Message + ", contact your VA admin");
                return;
            }

            // stop Acars update
            _simManager.Stop();

            _events.GetEvent<Events.FlightComplete>().Publish(true);
            _events.GetEvent<ChangeTab>().Publish(SelectedTab.Details);
            _events.GetEvent<SummaryWindowText>().Publish(pirep);
            _events.GetEvent<ChangeActionButton>().Publish(ActionButton.FileFlight);

            var duration = DateTimeUtils.TimeRangeString(pirep.FlightTime);
            AppCenterUtil.TrackEvent("Flight Completed", "Duration", duration);
        }

        /// <summary>
        /// Returns false at the first fare with no value and throws ValidationError for a value
        /// that is not an integer: "12" passes, while "12.5" or "" throws. A report with no fares
        /// returns true.
        /// </summary>
        public bool ValidateFares(Pirep pirep)
        {
            foreach (var field in pirep.Fares)
            {
                if (field.Value == null)
                {
                    return false;
                }

                // ensure its an integer
                if (!int.TryParse(field.Value, out _))
                {
                    throw new ValidationError($"\"{field.Name}\" must be a number");
                }
            }

            return true;
        }

        /// <summary>
        /// Throws for the first required field whose value is null, while an empty string counts as
        /// filled. Otherwise it returns true, so callers rely on the exception.
        /// </summary>
        public bool ValidatePirepFields(Pirep pirep)
        {
            foreach (var field in pirep.PirepFields)
            {
                if (field.Required && field.Value == null)
                {
                    throw new ValidationError($"\"{field.Name}\" is required");
                }
            }

            return true;
        }

        /// <summary>
        /// Refuses a report already filed locally, or one the server holds with any status other
        /// than Scheduled; when the API returns null, the remote check is skipped. Validation runs
        /// next, and only a successful submit deletes the local copy and resets the UI.
        /// </summary>
        public async Task FileReport(Pirep pirep)
        {
            // get latest report
            var remotePirep = await _pirepService.GetPirepFromApi(pirep.RemoteId);
            // && binds before ||, so the remote status is checked only when a remote report was
            // found.
            if (pirep.State == PirepState.Filed || remotePirep != null && remotePirep.PirepStatus != PirepStatus.Scheduled)
            {
                _appStateManager.MessageBox("PIREP Status", $"PIREP with ID {pirep.RemoteId} has already been filed");
                return;
            }

            try
            {
                // A missing fare shows a general message, while a bad fare or a missing required
                // field shows the ValidationError text.
                if (!ValidateFares(pirep))
                {
                    _appStateManager.ErrorMessage("All fares must be entered");
                    return;
                }

                ValidatePirepFields(pirep);
            }
            catch (ValidationError ex)
            {
                _appStateManager.ErrorMessage(ex.Message);
                return;
            }

            // MAKE THE CALL
            if (await _pirepService.File(pirep))
            {
                _appStateManager.MessageBox("Success!", "PIREP has been filed!");
                _pirepService.Delete(pirep);

                // reset the text and other variables
                _events.GetEvent<ResetAndClearFlight>().Publish(true);
                
                // change back the tab
                _events.GetEvent<ChangeTab>().Publish(SelectedTab.Dashboard);
                AppCenterUtil.TrackEvent("Flight Filed");
            }
            else
            {
                // On failure the local report is kept, so filing can be tried again.
                _appStateManager.MessageBox("Error", "There was an error filing the PIREP");
            }
        }
    }
}
