using System;
using System.Windows;
using System.Windows.Controls;
using Acars.Events;
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Views
{
    /// <summary>
    /// The settings screen; browse, save and rescan are published for its view model to carry out.
    /// </summary>
    public partial class Settings : UserControl
    {
        private readonly IEventAggregator _events;

        public Settings(IEventAggregator events)
        {
            InitializeComponent();
            _events = events;
        }

        /// <summary>
        /// The button's Tag names the simulator whose path is browsed for.
        /// </summary>
        private void BtnBrowsePath_Click(object sender, RoutedEventArgs e)
        {
            var simType = Enum.Parse<SimType>((string)((FrameworkElement)sender).Tag);
            _events.GetEvent<BrowsePath>().Publish(simType);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            _events.GetEvent<SaveSettings>().Publish(true);
        }

        private void BtnResyncScenery_Click(object sender, RoutedEventArgs e)
        {
            _events.GetEvent<ResyncScenery>().Publish(true);
        }
    }
}
