/*
 * Owns the active simulator client, connects it, polls it for data and publishes both data and
 * connection state through the Prism event aggregator. ConfigureSim builds the client for the
 * chosen sim type. Connect connects it and, on failure, starts a one-second reconnect timer.
 * StartDataRequests starts the data timer, whose HandleDataTimer pulls one sample per tick and
 * publishes it. Timer handlers, event subscriptions and public calls all share the Connected flag.
 * System.Timers.Timer raises Elapsed on thread-pool threads, so these can run concurrently, and
 * ConnectLock serializes only client creation and connection.
 */
using System;
using System.IO;
using System.Timers;
using Acars.ConfigMap;
using Acars.Events;
using Acars.SimClient.Clients;
using Acars.SimClient.Clients.FsuipcClient;
using Acars.SimClient.Clients.MSFS;
using Acars.SimClient.Clients.XPlane;
using Acars.SimClient.Features;
using AcarsLib.Enums;
using AcarsLib.Enums.Helpers;
using NLog;
using Prism.Events;
using Timer = System.Timers.Timer;

namespace Acars.SimClient
{
    public class SimManager : ISimManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public static readonly object Lock = new object();
        public static readonly object ConnectLock = new object();
        private readonly IEventAggregator _events;

        private readonly Timer _dataTimer;

        private readonly Timer _connectionTimer;

        private AcarsLib.Enums.SimType _simType;
        private AircraftFeatures _aircraftFeatures;

        private AbstractSimClient _client;

        private readonly ConnectionState _connectionStatePublisher;
        protected readonly AcarsDataUpdate DataPublisher;
        private AcarsStartRequest _acarsStartRequest;
        private nint _hWnd;
        private double _lastDataTimerInterval;
        private long _dataIdCounter;
        private bool _enableRetry = true;

        public AcarsLib.Enums.AcarsStates AcarsState { get; set; }
        public bool Connected { get; set; }

        public SimManager(IEventAggregator events)
        {
            _events = events;

            // While this timer runs, HandleReconnect calls Connect every second until a connection
            // succeeds and the timer is stopped.
            _connectionTimer = new Timer(1000);
            _connectionTimer.Elapsed += HandleReconnect;

            _connectionStatePublisher = _events.GetEvent<ConnectionState>();
            DataPublisher = events.GetEvent<AcarsDataUpdate>();
            _dataTimer = new Timer();
            _dataTimer.Elapsed += HandleDataTimer;
            // Sets the first polling interval and records it as the one HandleDataTimer restores
            // after an error.
            SetDataRate(DataInterval.Slow);

            events.GetEvent<ControllerChangeDataRate>().Subscribe(SetDataRate);
            events.GetEvent<SimSendEvent>().Subscribe(SendEventToSim);

            events.GetEvent<StartRequest>().Subscribe(start => { _acarsStartRequest = start; });

            events.GetEvent<Events.InternalClientStateChange>().Subscribe(HandleInternalClientStateChange);
        }

        private void HandleInternalClientStateChange(ConnectedState state)
        {
            switch (state)
            {
                // Connecting clears Connected and starts reconnect attempts, and Disconnected
                // changes nothing. Any other state marks the manager connected; the reconnect
                // timer is started then too, but HandleReconnect does nothing while Connected is
                // true.
                case ConnectedState.Connecting:
                    Connected = false;
                    _connectionTimer.Start();
                    _connectionStatePublisher.Publish(ConnectedState.Connecting);
                    break;

                case ConnectedState.Disconnected:
                    break;

                default:
                    Connected = true;
                    _connectionTimer.Start();
                    _connectionStatePublisher.Publish(ConnectedState.Connected);
                    break;
            }
        }

        private void SetDataRate(DataInterval interval)
        {
            // Kept because HandleDataTimer drops the timer to 1000 ms after a client error and
            // needs the chosen rate back on recovery.
            _dataTimer.Interval = DataRates.GetDataRate(interval);
            _lastDataTimerInterval = _dataTimer.Interval;
        }

        public void SetDataIdCounter(long value)
        {
            _dataIdCounter = value;
        }

        public void ResetDataIdCounter()
        {
            _dataIdCounter = 0;
        }

        public void SetAircraftFeatures(AircraftFeatures af)
        {
            // Only the current client is updated and _aircraftFeatures is not, so a client built
            // later gets the features from the last ConfigureSim call.
            if (_client != null)
            {
                _client.AircraftFeatures = af;
            }
        }

        public void ConfigureSim(AcarsLib.Enums.SimType simType, AircraftFeatures aircraftFeatures)
        {
            _simType = simType;
            _aircraftFeatures = aircraftFeatures;
            lock (ConnectLock)
            {
                // The previous client is disposed before the new one is built. FSX and both P3D
                // versions share FsuipcClient; Unknown or any other type throws
                // ArgumentOutOfRangeException.
                _client?.Dispose();

                _client = simType switch
                {
                    AcarsLib.Enums.SimType.FSX => new FsuipcClient(simType, _events),
                    SimType.P3Dv4 => new FsuipcClient(simType, _events),
                    SimType.P3Dv5 => new FsuipcClient(simType, _events),
                    SimType.MSFS2020 => new MsFsClient(_events),
                    SimType.XPUIPC => new XPlaneClient(_events),
                    _ => throw new ArgumentOutOfRangeException(nameof(simType), simType, null)
                };

                _client.SetWindowHandle(_hWnd);
                _client.AircraftFeatures = _aircraftFeatures;

                // X-Plane clients always run without automatic retry.
                if (_simType == SimType.XPUIPC)
                {
                    SetRetry(false);
                }
            }
        }

        /// <summary>
        /// With throwError the SimClientError is rethrown after the reconnect state is set;
        /// otherwise a failure returns false and leaves the reconnect timer running.
        /// </summary>
        public bool Connect(string address = "", bool throwError = false)
        {
            // A null address stays null. An Unknown sim type returns false, and an existing
            // connection returns true without calling the client.
            address = address?.Trim();

            if (_simType == SimType.Unknown)
            {
                Log.Error("No simulator type selected");
                return false;
            }

            if (Connected)
            {
                return true;
            }

            if (_client == null)
            {
                ConfigureSim(_simType, _aircraftFeatures);
            }

            lock (ConnectLock)
            {
                try
                {
                    if (_client == null)
                    {
                        Log.Error("DBG: Client not set");
                        return false;
                    }

                    // Once this call returns, Connected is true only if a state change handled
                    // earlier set it. If not, with retry enabled the reconnect timer starts and
                    // false is returned; with retry disabled, as for X-Plane, the manager marks
                    // itself connected.
                    _client.Connect(address);
                }
                catch (SimClientError e)
                {
                    Log.Error(e);
                    Connected = false;
                    _connectionTimer.Start();
                    _connectionStatePublisher.Publish(ConnectedState.Connecting);

                    if (throwError)
                    {
                        throw;
                    }

                    return false;
                }
            }

            if (!Connected && _enableRetry)
            {
                _connectionTimer.Start();
                _connectionStatePublisher.Publish(ConnectedState.Connecting);
                return false;
            }

            Connected = true;

            _connectionStatePublisher.Publish(ConnectedState.Connected);
            _connectionTimer.Stop();

            return true;
        }

        /// <summary>
        /// X-Plane keeps retry disabled whatever value is passed.
        /// </summary>
        public void SetRetry(bool retryEnabled)
        {
            if (_simType == SimType.XPUIPC)
            {
                _enableRetry = false;
                return;
            }

            _enableRetry = retryEnabled;
        }

        public void StartDataRequests()
        {
            _client?.Start();
            _dataTimer?.Start();
        }

        public void Stop()
        {
            // Stops polling and reconnecting, clears Connected and publishes Disconnected; the
            // client object is kept for a later Connect.
            _client?.Stop();

            _dataTimer?.Stop();
            _connectionTimer.Stop();
            Connected = false;

            _connectionStatePublisher.Publish(ConnectedState.Disconnected);
        }

        public void StartupRequest()
        {
            // Needs a client from ConfigureSim or Connect. A SimClientError is logged and rethrown
            // to the caller.
            try
            {
                _client.CreateStartRequest();
            }
            catch (SimClientError e)
            {
                Log.Error(e, e.Message);
                throw;
            }
        }

        public void ConfigureDataRequest(AcarsStartRequest startRequest)
        {
            // This also needs a configured client; the start request goes straight to it.
            _client.RegisterDataStreams(startRequest);
        }

        public void HandleReconnect(object sender, ElapsedEventArgs e)
        {
            // Runs on each reconnect tick. Connect is called without throwError, so a failed
            // attempt returns false and the timer keeps firing.
            if (!Connected)
            {
                Connect();
            }
        }

        public void HandleDataTimer(object sender, ElapsedEventArgs e)
        {
            AcarsDataRequest data;

            try
            {
                data = _client.HandleDataTimer();
            }
            catch (SimClientError)
            {
                Connected = false;
                _events.GetEvent<ConnectionState>().Publish(ConnectedState.Connecting);
                if (_enableRetry)
                {
                    _connectionTimer.Start();
                }

                _dataTimer.Interval = 1000;
                return;
            }

            // A null sample clears Connected without publishing a state change or touching either
            // timer.
            if (data == null)
            {
                Connected = false;
                return;
            }

            // The first good sample after a disconnect publishes Connected, restores the chosen
            // polling interval and stops reconnect attempts.
            if (!Connected)
            {
                Connected = true;
                _events.GetEvent<ConnectionState>().Publish(ConnectedState.Connected);
                _dataTimer.Interval = _lastDataTimerInterval; // might be the same
                _connectionTimer.Stop();
            }

            // A random 12-character file name with the dot at index 8 removed gives an 11-character Id.
            data.Id = Path.GetRandomFileName().Remove(8, 1);

            DataPublisher.Publish(data);
        }

        public void SetWindowHandle(nint hWnd)
        {
            // Stored so that clients created later in ConfigureSim receive the same handle.
            _hWnd = hWnd;
            _client?.SetWindowHandle(_hWnd);
        }

        public void SetConfigMapper(ConfigMap.ConfigMap configMap)
        {
            _client?.SetConfigMapper(configMap);
        }

        public void SendEventToSim(SimEvent simEvent)
        {
            _client?.SendEventToSim(simEvent);
        }

        public void ReceiveSimConnectMessage()
        {
            _client?.ReceiveSimConnectMessage();
        }
    }
}
