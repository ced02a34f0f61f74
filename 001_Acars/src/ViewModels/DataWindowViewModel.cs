/*
 * Mirrors the latest ACARS data sample into a name/value grid for display. Each AcarsDataUpdate is
 * read by reflection, one row per property, and rows are matched by property name so later samples
 * update existing rows instead of adding duplicates. A ResetAndClearFlight event empties the grid,
 * and the next sample rebuilds it. All grid changes go through the application dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using Acars.Events;
using Acars.Models;
using Acars.SimClient;
using FSUIPC;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Mvvm;

namespace Acars.ViewModels
{
    class DataWindowViewModel : ViewModelBase
    {
        private readonly IEventAggregator _events;
        private SubscriptionToken _subscriptionToken;
        private ObservableCollection<Kvp> _acarsDataGrid;

        public ObservableCollection<Kvp> AcarsDataGrid
        {
            get => _acarsDataGrid;
            set => SetProperty(ref _acarsDataGrid, value);
        }

        public DataWindowViewModel(IEventAggregator events)
        {
            _events = events;
            RegisterListeners();
        }
        /// <summary>
        /// The finalizer releases the AcarsDataUpdate subscription through the token kept at
        /// registration; the ResetAndClearFlight subscription keeps no token and is not released
        /// here.
        /// </summary>
        ~DataWindowViewModel ()
        {
            if (_subscriptionToken != null)
            {
                _events.GetEvent<AcarsDataUpdate>()
                    .Unsubscribe(_subscriptionToken);
            }
        }
        private void RegisterListeners()
        {
            AcarsDataGrid = new ObservableCollection<Kvp>();
            _subscriptionToken = _events.GetEvent<AcarsDataUpdate>()
                .Subscribe(UpdateAcarsData);
            _events.GetEvent<ResetAndClearFlight>().Subscribe(ResetFlightEvent);
        }

        private void UpdateAcarsData(AcarsDataRequest acarsData)
        {
            if (AcarsDataGrid == null || acarsData == null)
            {
                return;
            }

            // Runs on the UI thread because the collection is bound to the view; when there is no
            // dispatcher the sample is dropped.
            Application.Current.Dispatcher?.Invoke(() =>
            {
                // Walks public and non-public instance properties; ValuesSet, null values and
                // FsLatLonPoint positions get no row.
                foreach (var field in typeof(AcarsDataRequest).GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public))
                {
                    if (field.Name == "ValuesSet")
                    {
                        continue;
                    }

                    var value = field.GetValue(acarsData);
                    if (value == null)
                    {
                        continue;
                    }

                    var type = value.GetType();
                    if (type == typeof(FsLatLonPoint))
                    {
                        continue;
                    }

                    // Value types become JSON text, so an int 42 shows as 42, true as true, and a
                    // struct as a JSON object; reference values such as strings use ToString.
                    if (type.IsValueType)
                    {
                        value = JsonConvert.SerializeObject(value);
                    }

                    // Rows are keyed by property name, so each name gets at most one row and rows
                    // keep the order in which names first appeared.
                    var kvp = AcarsDataGrid.FirstOrDefault(k => k.Name == field.Name);
                    if (kvp == null)
                    {
                        kvp = new Kvp(field.Name, value.ToString());
                        AcarsDataGrid.Add(new Kvp(field.Name, value.ToString()));
                    }
                    else
                    {
                        kvp.Value = value.ToString();
                    }
                }
            });
        }

        private void ResetFlightEvent(bool a)
        {
            Application.Current.Dispatcher?.Invoke(() =>
                AcarsDataGrid.Clear()
            );
        }
    }
}
