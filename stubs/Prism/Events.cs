// Stand-in for Prism's event aggregator (Prism is not served here). Publisher-thread delivery is
// synchronous; UI-thread delivery posts to the SynchronizationContext that was current when the
// aggregator was made, or runs on the publisher thread when there was none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    /// <summary>
    /// An empty class here; Prism's SubscriptionToken is disposable and unsubscribes when disposed.
    /// </summary>
    public class SubscriptionToken
    {
    }

    public abstract class EventBase
    {
        internal SynchronizationContext SynchronizationContext { get; set; }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<(SubscriptionToken Token, Action<TPayload> Action, ThreadOption Option)> _subscriptions = new();

        public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            var token = new SubscriptionToken();
            lock (_subscriptions)
            {
                // Actions are held by strong reference; Prism's default subscription holds a weak
                // one, so a subscriber can be collected without unsubscribing.
                _subscriptions.Add((token, action, threadOption));
            }

            return token;
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Token == token);
            }
        }

        public void Unsubscribe(Action<TPayload> action)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Action == action);
            }
        }

        public void Publish(TPayload payload)
        {
            List<(SubscriptionToken Token, Action<TPayload> Action, ThreadOption Option)> subscriptions;
            lock (_subscriptions)
            {
                subscriptions = _subscriptions.ToList();
            }

            foreach (var subscription in subscriptions)
            {
                switch (subscription.Option)
                {
                    // Prism throws at Subscribe when UIThread is asked for and the aggregator has
                    // no context, rather than falling through to the default case here.
                    case ThreadOption.UIThread when SynchronizationContext != null:
                        SynchronizationContext.Post(_ => subscription.Action(payload), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => subscription.Action(payload));
                        break;
                    default:
                        subscription.Action(payload);
                        break;
                }
            }
        }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { SynchronizationContext = _synchronizationContext };
                    _events[typeof(TEventType)] = existing;
                }

                return (TEventType)existing;
            }
        }
    }
}
