using System.Windows;
using System.Windows.Controls;
using Acars.Events;
using Prism.Events;

namespace Acars.Views
{
    /// <summary>
    /// The flight form; its view model fills and reads the fields. The buttons and edits that only
    /// the view sees are published as events.
    /// </summary>
    public partial class AcarsForm : UserControl
    {
        private readonly IEventAggregator _events;

        public AcarsForm(IEventAggregator events)
        {
            InitializeComponent();
            _events = events;
        }

        private void BtnLoadFlightplan_Click(object sender, RoutedEventArgs e)
        {
            _events.GetEvent<BtnLoadFlightplan>().Publish(true);
        }

        private void Fare_LostFocus(object sender, RoutedEventArgs e)
        {
            _events.GetEvent<FareEdited>().Publish(true);
        }

        private void Field_LostFocus(object sender, RoutedEventArgs e)
        {
            _events.GetEvent<FieldEdited>().Publish(true);
        }
    }
}
