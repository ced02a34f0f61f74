using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Acars.Events;
using Acars.Models;
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Views
{
    /// <summary>
    /// Flight search and bids; picking a flight loads it into the form and shows the form.
    /// </summary>
    public partial class FlightSearch : UserControl
    {
        private readonly IEventAggregator _events;

        public FlightSearch(IEventAggregator events)
        {
            InitializeComponent();
            _events = events;
        }

        private void BtnLoadFlight_Click(object sender, RoutedEventArgs e)
        {
            // The flight comes from the button's own DataContext, so its row need not be selected.
            LoadFlight(((FrameworkElement)sender).DataContext as Flight);
        }

        private void FlightList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with nothing selected gives null, which LoadFlight ignores.
            LoadFlight(FlightList.SelectedItem as Flight);
        }

        private void LoadFlight(Flight flight)
        {
            if (flight == null)
            {
                return;
            }

            // Loaded before the tab switch, so the form already holds the flight when shown.
            _events.GetEvent<LoadFlight>().Publish(flight);
            _events.GetEvent<ChangeTab>().Publish(SelectedTab.Acars);
        }
    }
}
