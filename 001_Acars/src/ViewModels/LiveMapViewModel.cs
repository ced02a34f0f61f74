/*
 * Holds the event aggregator for the live map view; it subscribes to nothing and exposes no
 * properties.
 */
using System.Windows;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using Prism.Events;

namespace Acars.ViewModels
{
    public class LiveMapViewModel : ViewModelBase
    {
        private readonly IEventAggregator _events;

        public LiveMapViewModel(IEventAggregator events)
        {
            _events = events;
        }
    }
}
