/*
 * Defines what every simulator client must provide: connecting, registering data streams, building
 * start and data requests, sending events and stopping. It keeps state that callers set before
 * use: the config map, the aircraft features and a window handle. It fetches the connection-state
 * event once, at construction.
 */
using Acars.ConfigMap;
using Acars.Events;
using Acars.SimClient.Features;
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.SimClient.Clients;

public abstract class AbstractSimClient: IDisposable {
    protected ConfigMap.ConfigMap ConfigMap;
    /// <summary>
    /// Starts as null despite its non-nullable type, so it must be assigned before anything reads
    /// features from it.
    /// </summary>
    public AircraftFeatures AircraftFeatures { get; set; } = null!;
    protected readonly IEventAggregator Events;
    private readonly ConnectionState _connectionStatePublisher;
    protected nint m_hWnd = new(0);

    protected AbstractSimClient(IEventAggregator events) {
        Events = events;
        _connectionStatePublisher = Events.GetEvent<ConnectionState>();
    }

    public void SetWindowHandle(nint hWnd) {
        m_hWnd = hWnd;
    }

    public void SetConfigMapper(ConfigMap.ConfigMap configMap) {
        ConfigMap = configMap;
    }

    public abstract void RegisterDataStreams(AcarsStartRequest startRequest);

    public abstract bool Connect(string address = "", bool enableRetry = false);

    public abstract void Start();

    public abstract void Stop();

    public abstract AcarsDataRequest? HandleDataTimer();

    public abstract void CreateStartRequest();

    public abstract AcarsDataRequest CreateDataRequest();

    public abstract void ReceiveSimConnectMessage();
    public abstract void SendEventToSim(SimEvent ev);

    public virtual void Dispose() {
    }
}
