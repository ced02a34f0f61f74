using System.Windows;
using System.Windows.Controls;
using Acars.Events;
using Prism.Events;

namespace Acars.Views
{
    /// <summary>
    /// Flight phase, simulator connection and the flight's log; the button opens the data window.
    /// </summary>
    public partial class LiveFlight : UserControl
    {
        private readonly IEventAggregator _events;

        public LiveFlight(IEventAggregator events)
        {
            InitializeComponent();
            _events = events;
        }

        private void BtnDataWindow_Click(object sender, RoutedEventArgs e)
        {
            _events.GetEvent<DataWindowToggle>().Publish(true);
        }
    }
}
