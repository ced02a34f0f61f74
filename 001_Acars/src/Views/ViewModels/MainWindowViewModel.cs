/*
 * Drives the main window's tab title, bottom action bar, user display, license flag and action
 * button. Flight phase changes pick the button's icon and publish a ChangeActionButton event. This
 * class also handles that event to set the button text, so text and icon follow the phase through
 * the event aggregator. Navigation commands turn a tab name into a ChangeTab event, and action
 * clicks hand the current button text to the pirep controller.
 */
using System.Numerics;
using System.Windows;
using Acars.Controllers;
using Acars.Events;
using Acars.Models;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using LiteDB;
using NLog;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;

namespace Acars.Views.ViewModels;

internal class MainWindowViewModel : ViewModelBase
{
  private readonly AppStateManager _appStateManager;
  private readonly IEventAggregator _events;
  private readonly IPirepController _pirepController;
  private static readonly Logger Log = LogManager.GetCurrentClassLogger();

  private string _actionButtonText = "Start Flight";
  private string _actionButtonIcon = "\uE768";
  private string _tabTitle;
  private User _user;
  /// <summary>
  /// Starts true; the constructor replaces it with the app state manager's license check, and
  /// LicenseStatus events update it later.
  /// </summary>
  public bool _validLicense = true;
  private Visibility _showBottomActionBar;
  private Visibility _isSummaryVisible;

  public DelegateCommand<string>? NavigationCommand { get; private set; }
  public DelegateCommand<string>? ActionCommand { get; private set; }

  public string ActionButtonText
  {
    get => _actionButtonText;
    set => SetProperty(ref _actionButtonText, value);
  }

  public string ActionButtonIcon
  {
    get => _actionButtonIcon;
    set => SetProperty(ref _actionButtonIcon, value);
  }

  public bool ValidLicense
  {
    get => _validLicense;
    set => SetProperty(ref _validLicense, value);
  }

  public string TabTitle
  {
    get => _tabTitle;
    set => SetProperty(ref _tabTitle, value);
  }

  public User User
  {
    get => _user;
    set => SetProperty(ref _user, value);
  }

  public Visibility ShowBottomActionBar
  {
    get => _showBottomActionBar;
    set => SetProperty(ref _showBottomActionBar, value);
  }

  public Visibility IsSummaryVisible
  {
    get => _isSummaryVisible;
    set => SetProperty(ref _isSummaryVisible, value);
  }

  public MainWindowViewModel(IEventAggregator events, AppStateManager appStateManager,
    IPirepController pirepController)
  {
    _events = events;
    _appStateManager = appStateManager;
    _pirepController = pirepController;
    RegisterListeners();
    ValidLicense = _appStateManager.ValidLicense();
  }

  private void RegisterListeners()
  {
    _events.GetEvent<ResetAndClearFlight>().Subscribe(ClearFlight);
    _events.GetEvent<ChangeActionButton>().Subscribe(ActionButtonChangeText);
    _events.GetEvent<StateChanged>().Subscribe(ChangeActionButtonOnPhase);
    _events.GetEvent<LicenseStatus>().Subscribe(status => { ValidLicense = status; });
    _events.GetEvent<BtnTriggerAction>().Subscribe(ActionButtonEventHandler);
    // Handled on the UI thread, since it sets visibility and title properties bound to the window.
    _events.GetEvent<ChangeTab>().Subscribe(tab =>
    {
      // Bid details gets no title and no action bar.
      if (tab == SelectedTab.BtnBidDetails)
      {
        TabTitle = "";
        ShowBottomActionBar = Visibility.Hidden;
        return;
      }

      TabTitle = tab.Description();
      // Live flight, settings and flight search hide the action bar; every other tab shows it.
      if (tab is SelectedTab.BtnLiveFlight or SelectedTab.BtnSettings or SelectedTab.BtnFlightSearch)
      {
        ShowBottomActionBar = Visibility.Hidden;
      }
      else
      {
        ShowBottomActionBar = Visibility.Visible;
      }
    }, ThreadOption.UIThread);

    _events.GetEvent<UpdateUser>().Subscribe(user => { User = user; });
    ActionCommand = new DelegateCommand<string>(ActionButtonEventHandler);
    NavigationCommand = new DelegateCommand<string>(NavigationButtonEventHandler);
  }

  /// <summary>
  /// Phases not listed leave icon and text unchanged. For example, Enroute sets the pause glyph and
  /// publishes Pause, whose description then becomes the button text through
  /// ActionButtonChangeText.
  /// </summary>
  private void ChangeActionButtonOnPhase(PirepState phase)
  {
    switch (phase)
    {
      case PirepState.Initialized:
        ActionButtonIcon = "\uE768";
        _events.GetEvent<ChangeActionButton>().Publish(ActionButton.StartFlight);
        break;
      case PirepState.Boarding:
      case PirepState.TaxiOut:
      case PirepState.Takeoff:
      case PirepState.Enroute:
      case PirepState.Approach:
      case PirepState.FinalApproach:
        ActionButtonIcon = "\uF78A";
        _events.GetEvent<ChangeActionButton>().Publish(ActionButton.Pause);
        break;
      case PirepState.Paused:
      case PirepState.Resuming:
        ActionButtonIcon = "\uE72D";
        _events.GetEvent<ChangeActionButton>().Publish(ActionButton.Resume);
        break;
      case PirepState.Ended:
        ActionButtonIcon = "\uE724";
        _events.GetEvent<ChangeActionButton>().Publish(ActionButton.End);
        break;
    }
  }

  private void NavigationButtonEventHandler(string tabName)
  {
    // If tabName does not parse, tab keeps the enum's default value and that tab is still
    // published.
    Enum.TryParse(tabName, out SelectedTab tab);
    _events.GetEvent<ChangeTab>().Publish(tab);
  }

  private void ActionButtonChangeText(ActionButton action)
  {
    ActionButtonText = action.Description();
  }

  /// <summary>
  /// Sends ActionButtonText rather than the argument, so the controller acts on whatever the last
  /// ChangeActionButton set; the string passed in plays no part.
  /// </summary>
  private void ActionButtonEventHandler(string action)
  {
    _pirepController.ActionButtonEventHandler(ActionButtonText);
  }

  private void ClearFlight(bool reset)
  {
    // Only the text returns to Start Flight here; the icon changes when a StateChanged event
    // reports Initialized.
    _events.GetEvent<ChangeActionButton>().Publish(ActionButton.StartFlight);
  }
}
