using LiteDB;
using NLog;
using Prism.Events;

namespace Acars.Views.ViewModels;

/// <summary>
/// Holds briefing text for binding; it does not derive from ViewModelBase, so setting Briefing
/// raises no change notification.
/// </summary>
public class BriefingViewModel
{
  private readonly IEventAggregator _events;
  private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
  public string Briefing { get; set; }

  public BriefingViewModel(IEventAggregator events)
  {
    _events = events;
  }
}
