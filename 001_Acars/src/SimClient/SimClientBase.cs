/*
 * Defines the common base for simulator clients. The constructor takes the data-update and
 * connection-state events from the Prism aggregator once, so subclasses publish through those
 * fields. Subclasses supply connecting, starting, stopping and request building. A window handle
 * can be stored for subclasses that need one.
 */
using System;
using Acars.Config;
using Acars.Events;
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.SimClient {
    public abstract class SimClientBase : IDisposable {
        protected IEventAggregator Events;
        protected readonly AcarsDataUpdate DataPublisher;
        protected readonly ConnectionState ConnectionStatePublisher;

        #region abstract methods

        public abstract void RegisterDataStreams( AcarsStartRequest startRequest );
        public abstract bool Connect( string address = "", bool enable_retry = false );
        public abstract void Start();
        public abstract void Stop();
        public abstract void CreateStartRequest();
        public abstract void ReceiveSimConnectMessage();

        #endregion

        protected IntPtr m_hWnd = new( 0 );

        protected SimClientBase( IEventAggregator events ) {
            Events             = events;
            DataPublisher      = Events.GetEvent<AcarsDataUpdate>();
            ConnectionStatePublisher = Events.GetEvent<ConnectionState>();
        }

        public void SetWindowHandle( IntPtr hWnd ) {
            m_hWnd = hWnd;
        }

        /// <summary>
        /// Releases nothing; the shared aggregator and events are not owned by the client.
        /// </summary>
        public void Dispose() {
        }
    }
}
