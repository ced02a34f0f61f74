/*
 * Contract for a simulator connection: it selects the simulator type, connects with optional
 * retry, configures and starts data requests, and can stop.
 */
using AcarsLib.Enums;

namespace Acars.SimClient
{
    public interface ISimClient
    {
        AcarsStates AcarsState { get; set; }

        bool Connected { get; set; }

        void SetSimulatorType(SimType simType);

        /// <summary>
        /// Both parameters have defaults, so Connect() with no arguments is a valid call.
        /// </summary>
        bool Connect(string address = "", bool throw_error = false);

        void SetRetry(bool retry_enabled);

        void StartDataRequests();
        void Stop();
        void StartupRequest();
        void ConfigureDataRequest(AcarsStartRequest startRequest);

        void HandleReconnect(object sender, System.Timers.ElapsedEventArgs e);

        void SetWindowHandle(nint hWnd);

        void ReceiveSimConnectMessage();
    }
}
