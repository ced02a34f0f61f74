/*
 * Mirrors each AcarsDataUpdate into a name/value grid, with one row for each readable property of
 * the incoming request, keyed by property name. Later updates change rows in place, and a
 * ResetAndClearFlight event empties the grid. Every grid change runs through the application
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using Acars.Events;
using Acars.Models;
using Acars.SimClient;
using Newtonsoft.Json;
using Prism.Events;

namespace Acars.Views.ViewModels
{
  public class DataWindowViewModel : ViewModelBase
  {
    private readonly IEventAggregator _events;
    private SubscriptionToken? _subscriptionToken;

    private ObservableCollection<Kvp>? _acarsDataGrid;
    public ObservableCollection<Kvp>? AcarsDataGrid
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
    /// Only the AcarsDataUpdate subscription keeps a token, so that is the one released here.
    /// </summary>
    ~DataWindowViewModel()
    {
      if (_subscriptionToken != null)
        _events.GetEvent<AcarsDataUpdate>().Unsubscribe(_subscriptionToken);
    }

    private void RegisterListeners()
    {
      AcarsDataGrid = new ObservableCollection<Kvp>();
      _subscriptionToken = _events.GetEvent<AcarsDataUpdate>().Subscribe(UpdateAcarsData);
      _events.GetEvent<ResetAndClearFlight>().Subscribe(ResetFlightEvent);
    }

    private void UpdateAcarsData(AcarsDataRequest? acarsData)
    {
      if (AcarsDataGrid is null || acarsData is null)
        return;
      var current = System.Windows.Application.Current;
      var dispatcher = current?.Dispatcher;
      // Invoke blocks until the UI thread has applied the changes; when there is no running
      // Application the update is dropped.
      dispatcher?.Invoke(() =>
      {
        // load the whole datapackage
        foreach (var property in typeof(AcarsDataRequest).GetProperties(BindingFlags.Public | BindingFlags.Instance| BindingFlags.NonPublic))
        {
          // Properties marked Obsolete and the ValuesSet property never get a row.
          var obsoleteAttributes = new List<Attribute>(property.GetCustomAttributes(typeof(ObsoleteAttribute)));
          // check the variable is not obsolete
          if (obsoleteAttributes.Count > 0 || property.Name == "ValuesSet")
            continue;
          var value = property.GetValue(acarsData);
          if (value is null)
            continue;
          var valueType = value.GetType();
          // Lat/lon point values are left out of the grid.
          if (valueType == typeof(FSUIPC.FsLatLonPoint))
            continue;
          // Value types and float arrays are shown as JSON, so a double 1.5 reads 1.5, true reads
          // true and a float array reads like [1.0,2.0]; other values use ToString.
          if (valueType.IsValueType || valueType == typeof(float[]))
          {
            value = JsonConvert.SerializeObject(value);
          }

          // Matching by name keeps one row per property, so repeated updates change values instead
          // of adding rows.
          var kvp = AcarsDataGrid.FirstOrDefault(k => k.Name! == property.Name);
          if (kvp == null)
          {
            kvp = new Kvp(property.Name, value.ToString());
            AcarsDataGrid.Add(new Kvp(property.Name, value.ToString()));
          }
          else
          {
            kvp.Value = value.ToString();
          }
        }
      });
    }

    private void ResetFlightEvent(bool reset)
    {
      var current = System.Windows.Application.Current;
      var dispatcher = current?.Dispatcher;
      dispatcher?.Invoke(() => { AcarsDataGrid.Clear(); });
    }
  }
}
