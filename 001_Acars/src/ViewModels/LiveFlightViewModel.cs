/*
 * Shows live flight status: the current flight phase text, a connection icon and colour, and a
 * running log. Each is driven by an aggregator event: ConnectionState sets the icon, StateChanged
 * the phase, AddLogs appends an entry, and ResetAndClearFlight empties the log.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using Acars.Events;
using Acars.Models;
using Prism.Events;
using Prism.Mvvm;

namespace Acars.ViewModels
{
    public class LiveFlightViewModel : ViewModelBase
    {
        private readonly IEventAggregator _events;
        /// <summary>
        /// Starting values shown until the first ConnectionState or StateChanged event; after a
        /// disconnect the colour becomes OrangeRed, not this Red.
        /// </summary>
        private string _flightState = "Waiting";
        private string _connectionIconColor = "Red";
        private string _connectionIcon = "appbar_connect";
        
        public string FlightState
        {
            get => _flightState;
            set => SetProperty(ref _flightState, value);
        }
        
        public string ConnectionIconColor
        {
            get => _connectionIconColor;
            set => SetProperty(ref _connectionIconColor, value);
        }
        
        public string ConnectionIcon
        {
            get => _connectionIcon;
            set => SetProperty(ref _connectionIcon, value);
        }
        
        /// <summary>
        /// Static, so every instance of this view model shares one log collection, and the Logs
        /// setter replaces it for all of them.
        /// </summary>
        private static ObservableCollection<LogItem> _logs = new ObservableCollection<LogItem>();

        public ObservableCollection<LogItem> Logs
        {
            get => _logs;
            set => SetProperty(ref _logs, value);
        }
        
        public LiveFlightViewModel(IEventAggregator events)
        {
            _events = events;
            RegisterListeners();
        }

        private void RegisterListeners()
        {
            _events.GetEvent<AddLogs>().Subscribe(AddLogItem);
            _events.GetEvent<ResetAndClearFlight>().Subscribe(ResetFlight);
            _events.GetEvent<ConnectionState>().Subscribe(SetConnectionStatus);
            _events.GetEvent<Events.StateChanged>().Subscribe(SetFlightPhase);
        }

        private void SetConnectionStatus(bool status)
        {
            // true means connected and shows the disconnect icon in OliveDrab; false switches back
            // to the connect icon.
            if (status)
            {
                ConnectionIconColor = "OliveDrab";
                ConnectionIcon = "appbar_disconnect";
                return;
            }

            ConnectionIconColor = "OrangeRed";
            ConnectionIcon = "appbar_connect";
        }

        private void AddLogItem(LogItem log)
        {
            // Adds are marshalled to the UI thread because the log is bound to the view; without a
            // dispatcher the entry is dropped.
            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.Invoke(() => {
                    Logs.Add(log);
                });
            }
        }

        private void SetFlightPhase(States state)
        {
            FlightState = state.Description();
        }

        private void ResetFlight(bool a)
        {
            Logs.Clear();
        }
    }
}
