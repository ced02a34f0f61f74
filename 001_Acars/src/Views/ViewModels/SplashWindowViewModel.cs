/*
 * View model for the splash window; it keeps the event aggregator it receives and has no other
 * behaviour.
 */
using Prism.Events;

namespace Acars.Views.ViewModels
{
    public class SplashWindowViewModel : ViewModelBase
    {
        IEventAggregator _events;

        public SplashWindowViewModel(IEventAggregator events)
        {
            _events = events;
        }
    }
}
