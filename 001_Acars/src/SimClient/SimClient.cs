using System;
using System.Timers;
using Acars.Events;
using AcarsLib.Enums;
using NLog;
using Prism.Events;
using ConnectionState = Acars.Events.ConnectionState;

namespace Acars.SimClient
{
    /// <summary>
    /// This is the main simulator client that handles simulator data requests
    /// </summary>
    public class SimClient : ISimClient
    {
        private static NLog.Logger Log = LogManager.GetCurrentClassLogger();

        public AcarsStates AcarsState { get; set; }

        private nint _hWnd;
        private readonly IEventAggregator Events;
        public Timer ConnectionTimer;
        public bool Connected { get; set; }
        public SimType SimType;

        public SimClientBase Client;
        private readonly ConnectionState ConnectionStatePublisher;

        public bool EnableRetry = true;
        public static object Lock = new object();


        public SimClient(IEventAggregator events)
        {
            Events = events;
            // Retries every second while not connected; the timer is started and stopped by
            // Connect.
            ConnectionTimer = new Timer(1000);
            ConnectionTimer.Elapsed += HandleReconnect;
            ConnectionStatePublisher = Events.GetEvent<ConnectionState>();
        }

        public void SetSimulatorType(SimType simType)
        {
            SimType = simType;
            // The old client is disposed before its replacement is built, so Client is briefly
            // stale.
            Client?.Dispose();

            switch (simType)
            {
                case SimType.Prepar3D:
                    Client = new FsuipcClient.FsuipcClient(simType, Events);
                    break;
                case SimType.FSX:
                    Client = new FsuipcClient.FsuipcClient(simType, Events);
                    break;
                case SimType.FS9:
                    Client = new FsuipcClient.FsuipcClient(simType, Events);
                    break;
                case SimType.Msfs:
                    Client = new MSFS.MsFsClient(Events);
                    break;
                case SimType.XPlane11:
                    Client = new XPlane.XPlaneClient(Events);
                    break;
                case SimType.Unknown:
                default:
                    throw new ArgumentOutOfRangeException(nameof(simType), simType, null);
            }

            // The stored handle is reapplied because the new client would not otherwise receive
            // it.
            Client.SetWindowHandle(_hWnd);
        }

        /// <summary>
        /// Connect to the specified simulator
        /// </summary>
        /// <param name="address"></param>
        /// <param name="throw_error"></param>
        /// <returns>true if connected</returns>
        /// <exception cref="SimClientError"></exception>
        public bool Connect(string address = "", bool throw_error = false)
        {
            address = address?.Trim();

            // Reset the status

            try
            {
                Connected = Client.Connect(address);
            }
            catch (SimClientError e)
            {
                Log.Error(e);
                Connected = false;
                ConnectionTimer.Start();
                ConnectionStatePublisher.Publish(false);
                // Throw exception if it can't connect on the first time
                if (throw_error)
                {
                    throw;
                }

                return false;
            }

            // A failed connect has returned above; a client that answers false is retried while
            // retry is enabled.
            if (!Connected && EnableRetry)
            {
                ConnectionTimer.Start();
                ConnectionStatePublisher.Publish(false);
                return false;
            }

            ConnectionStatePublisher.Publish(true);

            ConnectionTimer.Stop();

            return true;
        }

        public void SetRetry(bool retry_enabled)
        {
            EnableRetry = retry_enabled;
        }

        public void StartDataRequests()
        {
            Client?.Start();
        }

        public void Stop()
        {
            Client?.Stop();
            ConnectionTimer.Stop();
            ConnectionStatePublisher.Publish(false);
        }

        /// <summary>
        /// Send the startup data request to the sim client
        /// </summary>
        /// <exception cref="SimClientError"></exception>
        public void StartupRequest()
        {
            // The result is ignored, so the start request is sent even when not connected.
            Connect();

            try
            {
                Client.CreateStartRequest();
            }
            catch (SimClientError e)
            {
                Log.Error(e, e.Message);
                throw;
            }
        }

        public void ConfigureDataRequest(AcarsStartRequest startRequest)
        {
            Client.RegisterDataStreams(startRequest);
        }

        /// <summary>
        /// Runs on a thread-pool thread from the timer, not the UI thread; Lock keeps overlapping
        /// ticks from calling Connect concurrently.
        /// </summary>
        public void HandleReconnect(object sender, ElapsedEventArgs e)
        {
            lock (Lock)
            {
                if (!Connected)
                {
                    Connect();
                }
            }
        }

        /// <summary>
        /// Stored so a client created later also receives it.
        /// </summary>
        public void SetWindowHandle(nint hWnd)
        {
            _hWnd = hWnd;
            Client?.SetWindowHandle(_hWnd);
        }

        /// <summary>
        /// Only used in FSUIPC/FSX
        /// </summary>
        public void ReceiveSimConnectMessage()
        {
            Client?.ReceiveSimConnectMessage();
        }
    }
}
