using Acars.Events;
using LiteDB;
using NLog;
using Prism.Events;

namespace Acars.Views.ViewModels;

/// <summary>
/// Holds the briefing of the flight plan that was loaded last.
/// </summary>
public class BriefingViewModel : ViewModelBase
{
  private readonly IEventAggregator _events;
  private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
  private string _briefing;
  public string Briefing { get => _briefing; set => SetProperty(ref _briefing, value); }

  public BriefingViewModel(IEventAggregator events)
  {
    _events = events;
    _events.GetEvent<FlightPlanLoaded>().Subscribe(plan => Briefing = plan?.Briefing);
  }
}
