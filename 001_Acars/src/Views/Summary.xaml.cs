using System.Windows;
using System.Windows.Controls;
using Acars.Events;
using Prism.Events;

namespace Acars.Views
{
    /// <summary>
    /// The flight's summary and notes; the button acts as the main window's action button does.
    /// </summary>
    public partial class Summary : UserControl
    {
        private readonly IEventAggregator _events;

        public Summary(IEventAggregator events)
        {
            InitializeComponent();
            _events = events;
        }

        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            _events.GetEvent<BtnTriggerAction>().Publish((string)BtnAction.Content);
        }
    }
}
