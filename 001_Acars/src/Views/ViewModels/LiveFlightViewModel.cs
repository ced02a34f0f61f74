/*
 * Tracks live flight status for the view: the phase text from StateChanged and the connection icon
 * and color from ConnectionState. It also keeps a log list that AddLog events append to and
 * ResetAndClearFlight empties.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Acars.Events;
using Acars.Models;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using LiteDB;
using Prism.Events;

namespace Acars.Views.ViewModels
{
  public class LiveFlightViewModel : ViewModelBase
  {
    private readonly IEventAggregator _events;

    private string _flightState = "Waiting";

    private string? _connectionIconColor = "Red";

    private string? _connectionIcon = "appbar_connect";
    /// <summary>
    /// Static, so every instance of this view model shares one log list.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<LogItem> _logs = new();


    public string FlightState 
    { 
      get => _flightState; 
      set => SetProperty(ref _flightState, value);
    }

    public string? ConnectionIconColor
    {
      get => _connectionIconColor;
      set => SetProperty(ref _connectionIconColor, value);
    }

    public string? ConnectionIcon
    {
      get => _connectionIcon;
      set => SetProperty(ref _connectionIcon, value);
    }
    public ObservableCollection<LogItem>? Logs
    {
      get => _logs;
      set => SetProperty(ref _logs, value);
    }

    // Constructor
    public LiveFlightViewModel(IEventAggregator events)
    {
      _events = events;

      RegisterListeners();
    }

    private void RegisterListeners()
    {
      _events.GetEvent<AddLog>().Subscribe(AddLogItem);

      _events.GetEvent<ResetAndClearFlight>().Subscribe(ResetFlight);

      _events.GetEvent<ConnectionState>().Subscribe(SetConnectionStatus);

      _events.GetEvent<StateChanged>().Subscribe(SetFlightPhase);
    }

    /// <summary>
    /// Connected shows the disconnect icon in OliveDrab. Any other state shows the connect icon in
    /// OrangeRed, which differs from the Red set before the first event.
    /// </summary>
    private void SetConnectionStatus(ConnectedState state)
    {
      if (state == ConnectedState.Connected)
      {
        ConnectionIconColor = "OliveDrab";
        ConnectionIcon = "appbar_disconnect";
      }
      else
      {
        ConnectionIconColor = "OrangeRed";
        ConnectionIcon = "appbar_connect";
      }
    }

    /// <summary>
    /// Adds on the UI thread and waits for it; with no running Application the entry is dropped.
    /// </summary>
    private void AddLogItem(LogItem log)
    {
      var current = System.Windows.Application.Current;
      var dispatcher = current?.Dispatcher;
      if (dispatcher != null)
        dispatcher.Invoke(()=>
        {
          Logs.Add(log);
        });
    }

    private void SetFlightPhase(PirepState state)
    {
      // The enum's description text is what the view shows.
      FlightState = state.Description();
    }

    private void ResetFlight(bool reset)
    {
      Logs.Clear();
    }
  }
}
