/*
 * Holds the news item and user shown on the dashboard and replaces each whenever an UpdateNews or
 * UpdateUser event arrives. A user the app state manager already holds is taken at construction.
 */
using System.Windows;
using Acars.Events;
using Acars.Models;
using LiteDB;
using Notification.Wpf;
using Prism.Events;

namespace Acars.Views.ViewModels;

public class DashboardViewModel : ViewModelBase
{
  private readonly IEventAggregator _events;
  private readonly AppStateManager _appStateManager;

  private News _news;
  public News News
  {
    get => _news;
    set => SetProperty(ref _news, value);
  }

  private User _user;
  public User User
  {
    get => _user;
    set => SetProperty(ref _user, value);
  }

  // Constructor
  public DashboardViewModel(IEventAggregator events, AppStateManager appStateManager)
  {
    _events = events;
    _appStateManager = appStateManager;
    // Starts with empty text so bindings see a non-null News before the first UpdateNews event.
    News = new News
    {
      Subject = "",
      Body = ""
    };

    RegisterListeners();

    if (_appStateManager.User is not null)
      User = _appStateManager.User;
  }

  private void RegisterListeners()
  {
    _events.GetEvent<UpdateNews>().Subscribe(n => { News = n; });

    _events.GetEvent<UpdateUser>().Subscribe(u => { User = u; });
  }
}
