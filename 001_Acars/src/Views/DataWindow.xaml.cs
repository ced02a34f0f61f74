/*
 * Code-behind for a window whose view model is built on the same event aggregator. It keeps the
 * latest ACARS data update so that two buttons can copy that data to the clipboard or write it to
 * the log.
 */
using Acars.Events;
using Acars.SimClient;
using NLog;
using Prism.Events;
using System;
using System.Windows;

namespace Acars.Views
{
    public partial class DataWindow
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IEventAggregator _events;

        private AcarsDataRequest acarsData;

        public DataWindow(IEventAggregator events)
        {
            InitializeComponent();
            _events = events;
            DataContext = new ViewModels.DataWindowViewModel(events);

            RegisterListeners();
        }

        private void RegisterListeners()
        {
            // Each published update replaces the stored reference. Until the first update arrives,
            // both buttons do nothing.
            _events.GetEvent<AcarsDataUpdate>().Subscribe((data) => acarsData = data);
        }

        private void BtnCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (acarsData == null) return;

            // Copies the data's ToString text, which is the same text the log button writes.
            Clipboard.SetText(acarsData.ToString());
        }

        private void BtnWriteToLog_Click(object sender, RoutedEventArgs e)
        {
            if (acarsData == null) return;

            Log.Info(acarsData.ToString());
        }
    }
}
