/*
 * Drives a Stateless machine over PirepState from simulator samples. DataReceived stores each
 * sample on the current PIREP, feeds the buffer, the trackers and the rules, and then NextPhase
 * picks a trigger from speed, ground contact, engines and the distances to the airports. Fire
 * ignores any trigger the current state does not permit. Transitioned copies the new state to the
 * PIREP, records block times, fuel and landing rate, publishes StateChanged and saves. The
 * constructor starts at NotRunning, so samples are dropped until Initialize sets a flight state.
 */
using System;
using Acars.Events;
using Acars.Models;
using Acars.Services;
using Acars.Services.Interface;
using Acars.SimClient;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using NLog;
using Prism.Events;
using Stateless;

namespace Acars.StateMachine;

/// <summary>
/// Moves the current PIREP through its phases from the telemetry samples, evaluates the rules on
/// each sample and sends the PIREP to the API on the remote config's intervals.
/// </summary>
public class StateMachine : IStateMachine
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Thresholds of the phases: speeds in knots, distances in nautical miles, altitude in feet.
    /// </summary>
    private const double MovingSpeed = 1;
    /// <summary>
    /// Landed moves on to TaxiIn once ground speed drops below this.
    /// </summary>
    private const double TaxiInSpeed = 40;
    /// <summary>
    /// Enroute moves to Approach at or inside this distance to the arrival, but only while
    /// descending.
    /// </summary>
    private const double ApproachDistance = 30;
    /// <summary>
    /// Approach moves to Final at or inside this distance, but only with the gear down.
    /// </summary>
    private const double FinalDistance = 5;
    /// <summary>
    /// Chooses which position report interval applies: the under-transition one below this
    /// altitude, the above-transition one at or above it.
    /// </summary>
    private const double TransitionAltitude = 18000;

    /// <summary>
    /// Samples are processed in these states, and Arrived and Pause may be fired from them; Paused
    /// is not among them, so a paused machine cannot pause again.
    /// </summary>
    private static readonly PirepState[] FlightStates =
    {
        PirepState.Boarding, PirepState.Pushback, PirepState.TaxiOut, PirepState.Takeoff, PirepState.Enroute,
        PirepState.Approach, PirepState.Final, PirepState.Landed, PirepState.TaxiIn
    };

    private readonly AppStateManager _appStateManager;
    private readonly IEventAggregator _events;
    private readonly PirepService _pirepService;
    private readonly IRulesService _rulesService;
    /// <summary>
    /// Replaced by each Initialize call, which discards the old machine and its state.
    /// </summary>
    private StateMachine<PirepState, Triggers> _machine;
    /// <summary>
    /// The sample before the current one, handed to the rules; it is null right after Initialize.
    /// </summary>
    private AcarsDataRequest _previous;
    /// <summary>
    /// Initialize sets this to now, so the first API update waits a full interval.
    /// </summary>
    private DateTime _lastUpdate;
    /// <summary>
    /// Lets the top-of-descent pause be sent only once per Initialize.
    /// </summary>
    private bool _todPauseSent;

    public StateMachine(AppStateManager appStateManager, IEventAggregator events, PirepService pirepService,
        IRulesService rulesService)
    {
        _appStateManager = appStateManager;
        _events = events;
        _pirepService = pirepService;
        _rulesService = rulesService;
        Initialize(null, PirepState.NotRunning, false);

        // These subscriptions are made only once, here; later Initialize calls keep them.
        _events.GetEvent<StateMachineFire>().Subscribe(Fire);
        _events.GetEvent<AcarsDataUpdate>().Subscribe(DataReceived);
    }

    private Pirep Pirep => _appStateManager.Pirep;

    public void Initialize(AcarsStartRequest features, PirepState defaultState, bool resumingFlight)
    {
        Log.Info($"State machine at {defaultState}, resuming={resumingFlight}");
        _previous = null;
        _todPauseSent = false;
        _lastUpdate = DateTime.UtcNow;
        _machine = new StateMachine<PirepState, Triggers>(defaultState);

        _machine.Configure(PirepState.Boarding)
            .Permit(Triggers.Pushback, PirepState.Pushback)
            .Permit(Triggers.TaxiOut, PirepState.TaxiOut);
        _machine.Configure(PirepState.Pushback).Permit(Triggers.TaxiOut, PirepState.TaxiOut);
        _machine.Configure(PirepState.TaxiOut).Permit(Triggers.Takeoff, PirepState.Takeoff);
        _machine.Configure(PirepState.Takeoff).Permit(Triggers.Enroute, PirepState.Enroute);
        _machine.Configure(PirepState.Enroute).Permit(Triggers.Approach, PirepState.Approach);
        // Approach may go straight to Landed when Final was never reached, for example when the
        // gear was not down inside 5 nm.
        _machine.Configure(PirepState.Approach)
            .Permit(Triggers.Final, PirepState.Final)
            .Permit(Triggers.Landed, PirepState.Landed);
        _machine.Configure(PirepState.Final).Permit(Triggers.Landed, PirepState.Landed);
        _machine.Configure(PirepState.Landed).Permit(Triggers.TaxiIn, PirepState.TaxiIn);
        // NextPhase never fires Filing, so it can only come in through Fire.
        _machine.Configure(PirepState.Arrived).Permit(Triggers.Filing, PirepState.Filed);
        // Resume goes back to the state read from Pirep.PreviousState when it fires. The setter
        // filled that value when Transitioned set State to Paused: Enroute to Paused leaves
        // PreviousState at Enroute.
        _machine.Configure(PirepState.Paused).PermitDynamic(Triggers.Resume, () => Pirep.PreviousState);
        foreach (var state in FlightStates)
        {
            // The pilot's End Flight is checked for the ground by the controller.
            _machine.Configure(state)
                .Permit(Triggers.Arrived, PirepState.Arrived)
                .Permit(Triggers.Pause, PirepState.Paused);
        }

        // FormReset is allowed from every state except NotRunning, including Paused, Arrived and
        // Filed.
        foreach (PirepState state in Enum.GetValues(typeof(PirepState)))
        {
            if (state != PirepState.NotRunning)
            {
                _machine.Configure(state).Permit(Triggers.FormReset, PirepState.NotRunning);
            }
        }

        // Transitioned runs after every state change, including changes fired from within
        // NextPhase.
        _machine.OnTransitioned(Transitioned);
    }

    public bool IsInState(PirepState state) => _machine.IsInState(state);

    /// <summary>
    /// A trigger the current state does not permit is logged and ignored.
    /// </summary>
    public void Fire(Triggers trigger)
    {
        // Stateless throws when a trigger is not permitted, so the trigger is checked first and
        // skipped instead.
        if (!_machine.CanFire(trigger))
        {
            Log.Debug($"Ignoring {trigger} in {_machine.State}");
            return;
        }

        _machine.Fire(trigger);
    }

    private void Transitioned(StateMachine<PirepState, Triggers>.Transition transition)
    {
        var pirep = Pirep;
        // A reset to NotRunning, or the lack of a PIREP, leaves the PIREP, the log and the store
        // untouched.
        if (pirep == null || transition.Destination == PirepState.NotRunning)
        {
            return;
        }

        // Setting State also records PreviousState, which Resume reads.
        pirep.State = transition.Destination;
        _appStateManager.AddLog($"Phase: {pirep.Phase}", false);
        var data = pirep.AcarsData;
        switch (transition.Destination)
        {
            case PirepState.Pushback:
            // Blocks off is taken at Pushback, or at TaxiOut only when coming straight from
            // Boarding, so a TaxiOut after a Pushback does not overwrite it.
            case PirepState.TaxiOut when transition.Source == PirepState.Boarding:
                pirep.BlocksOffTimeActual = DateTime.UtcNow;
                // The reported time is the simulator's clock unless the pilot chose real time or
                // there is no sample yet.
                pirep.BlocksOffTimeReported = pirep.UseRealTime || data == null ? DateTime.UtcNow : data.DateTime;
                pirep.FuelBlocksOff = data?.FuelQuantity ?? 0;
                pirep.TimeTracker.Start();
                break;
            case PirepState.Landed:
                pirep.LandingRate = pirep.DataBuffer.GetLandingRate();
                _appStateManager.AddLog($"Landed, rate {Math.Round(pirep.LandingRate)} fpm");
                break;
            case PirepState.Arrived:
                pirep.BlocksOnTimeActual = DateTime.UtcNow;
                pirep.BlocksOnTimeReported = pirep.UseRealTime || data == null ? DateTime.UtcNow : data.DateTime;
                // For example, 8000 at blocks off and 6500 now gives 1500; without a sample the
                // fallback makes the result 0.
                pirep.FuelUsed = pirep.FuelBlocksOff - (data?.FuelQuantity ?? pirep.FuelBlocksOff);
                pirep.TimeTracker.End();
                break;
        }

        _events.GetEvent<StateChanged>().Publish(pirep.State);
        _pirepService.Save(pirep);
        if (transition.Destination == PirepState.Arrived)
        {
            // Completion is published only after the arrival has been saved.
            _events.GetEvent<ControllerFlightComplete>().Publish(pirep);
        }
    }

    private void DataReceived(AcarsDataRequest data)
    {
        var pirep = Pirep;
        // Samples are dropped outside the flight states and Paused, for example while Arrived or
        // NotRunning.
        if (pirep == null || data == null || !Array.Exists(FlightStates, s => s == _machine.State) &&
            !_machine.IsInState(PirepState.Paused))
        {
            return;
        }

        pirep.AcarsData = data;
        pirep.DataBuffer.Add(data);
        _pirepService.AddAcarsData(pirep, data);
        // Distance and time only build up once blocks off has started the tracker.
        if (pirep.TimeTracker.Started)
        {
            pirep.RouteTracker.Add(data.Latitude, data.Longitude);
            pirep.TimeTracker.Update();
        }

        // Rules see this sample and the one before; the one before is null on the first sample
        // after Initialize.
        _rulesService.EvaluateAll(data, _previous);
        NextPhase(pirep, data);
        _previous = data;

        var config = _appStateManager.Config;
        // For example, a timer of 30 and an airborne interval of 10 below 18000 ft give an update
        // every 10 seconds; without a config both values are 30.
        var interval = Math.Min(config?.AcarsUpdateTimer ?? 30, PositionInterval(config, data));
        if ((DateTime.UtcNow - _lastUpdate).TotalSeconds >= interval)
        {
            _lastUpdate = DateTime.UtcNow;
            // The update is not awaited, so sample handling goes on while it is sent.
            _ = _pirepService.SendUpdatesToApi(pirep);
        }
    }

    private static int PositionInterval(RemoteConfig config, AcarsDataRequest data)
    {
        if (config == null)
        {
            return 30;
        }

        // The ground interval takes priority; altitude is only checked once airborne.
        if (data.OnGround)
        {
            return config.PositionReportGround;
        }

        return data.PlaneAltitude < TransitionAltitude
            ? config.PositionReportUnderTransition
            : config.PositionReportAboveTransition;
    }

    private void NextPhase(Pirep pirep, AcarsDataRequest data)
    {
        // Standing still on the ground is no active pause.
        var paused = data.Paused || !data.OnGround && pirep.DataBuffer.IsInActivePause();
        // While paused only Resume is considered, and no phase change happens on the sample that
        // ends the pause.
        if (_machine.IsInState(PirepState.Paused))
        {
            if (!paused)
            {
                Fire(Triggers.Resume);
            }

            return;
        }

        if (paused)
        {
            Fire(Triggers.Pause);
            return;
        }

        var moving = data.GroundSpeed > MovingSpeed;
        // Without airports, the distance flown is used as the distance from departure, and planned
        // minus flown as the distance to arrival; for example, 250 planned and 230 flown gives 20.
        var fromDeparture = pirep.FsDepartureAirport != null
            ? data.FsLatLon.DistanceFromInNauticalMiles(pirep.FsDepartureAirport.Location)
            : pirep.ActualDistance;
        var toArrival = pirep.FsArrivalAirport != null
            ? data.FsLatLon.DistanceFromInNauticalMiles(pirep.FsArrivalAirport.Location)
            : pirep.PlannedDistance - pirep.ActualDistance;

        // Only the current state's cases are tried and the first match wins, so at most one
        // trigger fires per sample.
        switch (_machine.State)
        {
            // With engines running the aircraft is taxiing on its own power; without them the
            // movement is taken as a pushback.
            case PirepState.Boarding when data.OnGround && moving:
                Fire(data.AnyEnginesRunning ? Triggers.TaxiOut : Triggers.Pushback);
                break;
            case PirepState.Pushback when data.OnGround && data.AnyEnginesRunning:
                Fire(Triggers.TaxiOut);
                break;
            case PirepState.TaxiOut when !data.OnGround:
                Fire(Triggers.Takeoff);
                break;
            case PirepState.Takeoff when fromDeparture > Configuration.Values.States.AirportEnrouteDistance:
                Fire(Triggers.Enroute);
                break;
            case PirepState.Enroute:
                // This check runs on every Enroute sample before the approach test, so the pause
                // can come whether or not the approach follows.
                PauseAtTopOfDescent(pirep, toArrival);
                if (!data.OnGround && data.VerticalSpeedDbl < 0 && toArrival <= ApproachDistance)
                {
                    Fire(Triggers.Approach);
                }

                break;
            // A touchdown during Approach skips Final; this case comes before the gear check, so
            // landing takes priority.
            case PirepState.Approach when data.OnGround:
            case PirepState.Final when data.OnGround:
                Fire(Triggers.Landed);
                break;
            case PirepState.Approach when !data.GearUp && toArrival <= FinalDistance:
                Fire(Triggers.Final);
                break;
            case PirepState.Landed when data.GroundSpeed < TaxiInSpeed:
                Fire(Triggers.TaxiIn);
                break;
            // Arrived needs the aircraft standing still with the beacon off, and engines off as
            // well only when the remote config asks for it; with no config the engine check is
            // skipped.
            case PirepState.TaxiIn when !moving && !data.BeaconLights &&
                                        (!(_appStateManager.Config?.CheckEngineStopForArrived ?? false) ||
                                         !data.AnyEnginesRunning):
                Fire(Triggers.Arrived);
                break;
        }
    }

    /// <summary>
    /// Pauses the simulator once, at the distance the pilot asked for on the form.
    /// </summary>
    private void PauseAtTopOfDescent(Pirep pirep, double toArrival)
    {
        // For example, with a distance of 150 the pause waits at 160 to go and is sent at 149.
        if (!pirep.PauseAtTod || _todPauseSent || (_appStateManager.Config?.DisableTodPause ?? false) ||
            toArrival > pirep.PauseTodDistance)
        {
            return;
        }

        // The flag is set before publishing, so later samples cannot send the pause again.
        _todPauseSent = true;
        _appStateManager.AddLog($"Pausing at top of descent, {Math.Round(toArrival)}mi from {pirep.ArrivalIcao}");
        _events.GetEvent<SimSendEvent>().Publish(SimEvent.PauseOn);
    }
}
