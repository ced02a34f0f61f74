/*
 * Declares the simulator link: pick the sim type and aircraft features, connect (address defaults
 * to empty, throwError to false), request startup and flight data, send events, receive SimConnect
 * messages, and stop. It also exposes the ACARS state and a settable, resettable data id counter.
 */
using Acars.ConfigMap;
using Acars.SimClient.Features;
using AcarsLib.Enums;

namespace Acars.SimClient;

public interface ISimManager
{
    AcarsStates AcarsState { get; set; }
    void SetDataIdCounter(long value);
    void ResetDataIdCounter();
    /// <summary>
    /// Configures the sim client service by specifying which sim type it should connect to
    /// </summary>
    void ConfigureSim(SimType simType, AircraftFeatures aircraftFeatures);
    bool Connect(string address = "", bool throwError = false);
    void SetRetry(bool retryEnabled);
    void StartDataRequests();
    void Stop();
    void StartupRequest();
    void ConfigureDataRequest(AcarsStartRequest startRequest);
    void SetWindowHandle(nint hWnd);
    void SetAircraftFeatures(AircraftFeatures af);
    void SetConfigMapper(ConfigMap.ConfigMap? configMap);
    void SendEventToSim(SimEvent simEvent);
    void ReceiveSimConnectMessage();
}

public enum SimEvent
{
    PauseOn,
    /// <summary>
    /// PAUSE_TOGGLE aliases PauseOn at 0; ParkingBrakeToggle follows as 1.
    /// </summary>
    PAUSE_TOGGLE = PauseOn,
    ParkingBrakeToggle,
}
