/*
 * Holds the app's shared runtime state, such as the timer, current PIREP, settings, user, remote
 * config, license data and airlines, and routes messages through the Prism event aggregator.
 * AddLog writes to NLog, publishes the entry to subscribers and, when a PIREP is active and the
 * entry is flagged for it, appends it to the PIREP's display logs. MessageBox and ErrorMessage
 * publish events for listeners to show.
 */
using Acars.Events;
using Acars.Lib;
using Acars.Models;
using Acars.Utils;
using Acars.Views.Components;
using AcarsLib.Enums;
using AcarsLib.Models;
using NLog;
using Prism.Events;
using System;

namespace Acars
{
    public class AppStateManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IEventAggregator _events;

        private RemoteConfig config;

        public readonly Notifier InAppNotifier;

        public SelectedTab StartupTab { get; set; }

        public AppTimer Timer { get; set; }

        public Pirep Pirep { get; set; }

        public Settings Settings { get; set; }

        public User User { get; set; }

        public RemoteConfig Config
        {
            get => config;
            set => config = value;
        }

        public LicenseData LicenseData { get; set; }

        private MessageBox EventMessageBox { get; }

        public Discord DiscordClient { get; }

        public AirlineCollection Airlines { get; set; }

        public AppStateManager(IEventAggregator events)
        {
            _events = events;
            DiscordClient = new Discord();
            // The MessageBox event is fetched once here and reused by every MessageBox call.
            EventMessageBox = _events.GetEvent<MessageBox>();
            InAppNotifier = new Notifier();
        }

        public bool ValidLicense()
        {
            // Checks only that license data has been set, not what it contains.
            return LicenseData != null;
        }

        public void AddLog(string log, bool addToPirep = true)
        {
            Log.Info(log);
            var logItem = new LogItem
            {
                DateTime = DateTime.UtcNow,
                Log = log,
                AddToPirep = addToPirep
            };

            _events.GetEvent<AddLog>().Publish(logItem);

            // Subscribers receive every entry, even those with addToPirep false. Only the PIREP
            // list is filtered.
            if (Pirep == null || !addToPirep) return;
            // Any other code that touches DisplayLogs must take this same lock for the guard to
            // hold.
            lock (Pirep.Lock)
            {
                Pirep.DisplayLogs.Add(logItem);
            }
        }

        public void MessageBox(string title, string message)
        {
            EventMessageBox.Publish(new MessageBoxProperty
            {
                Title = title,
                Message = message
            });
        }

        public void ErrorMessage(string message)
        {
            Log.Error(message);
            _events.GetEvent<ErrorMessage>().Publish(message);
        }
    }
}
