/*
 * Drives the main window shell: the action button's caption and icon, the tab title, the
 * IsOnDashboard visibility, the licence flag and the signed-in user. Flight state changes are
 * mapped to ChangeActionButton events, and those events set ActionButtonText from the enum
 * description. Pressing the button forwards that caption to the PIREP controller, which decides
 * what to do from the text. Navigation commands turn a tab name into a ChangeTab event that this
 * class also listens to.
 */
using System;
using System.Windows;
using Acars.Models;
using NLog;
using Prism.Commands;
using Prism.Events;
using Acars.Controllers;
using Acars.Events;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;

namespace Acars.ViewModels
{
    
    class MainWindowViewModel : ViewModelBase
    {
        private readonly AppStateManager _appStateManager;
        private readonly IEventAggregator _events;
        
        /// <summary>
        /// Initial caption until the first ChangeActionButton event; after a reset it becomes the
        /// description of ActionButton.Ready.
        /// </summary>
        private string _actionButtonText = "Start Flight";

        public string ActionButtonText
        {
            get => _actionButtonText;
            set => SetProperty(ref _actionButtonText, value);
        }
        public DelegateCommand<string> NavigationCommand { get; private set; }
        public DelegateCommand<string> ActionCommand { get; private set; }
        private static Logger Log = LogManager.GetCurrentClassLogger();
        private string _actionButtonIcon = "&#xE709;";

        public string ActionButtonIcon
        {
            get => _actionButtonIcon;
            set => SetProperty(ref _actionButtonIcon, value);
        }
        
        public bool _validLicense = true;
        public bool ValidLicense
        {
            get => _validLicense;
            set => SetProperty(ref _validLicense, value);
        }
        private readonly IPirepController _pirepController;
        private string _tabTitle;
        public string TabTitle
        {
            get => _tabTitle;
            set => SetProperty(ref _tabTitle, value);
        }

        private User _user;
        public User User
        {
            get => _user;
            set => SetProperty(ref _user, value);
        }

        private Visibility _isOnDashboard;

        public Visibility IsOnDashboard
        {
            get => _isOnDashboard;
            set => SetProperty(ref _isOnDashboard, value);
        }
        
        /// <summary>
        /// The command properties raise no change notification, so they are created here through
        /// RegisterListeners before any view reads them. ValidLicense starts true, is replaced by
        /// the AppStateManager check, and later follows LicenseStatus events.
        /// </summary>
        public MainWindowViewModel(IEventAggregator events, AppStateManager appStateManager, IPirepController pirepController)
        {
            _events = events;
            _appStateManager = appStateManager;
            _pirepController = pirepController;
            RegisterListeners();
            ValidLicense = _appStateManager.ValidLicense();
        }
        
        private void RegisterListeners()
        {
            _events.GetEvent<ResetAndClearFlight>()
                .Subscribe(ClearFlight);
            
            _events.GetEvent<ChangeActionButton>()
                .Subscribe(ActionButtonChangeText);

            _events.GetEvent<StateChanged>().Subscribe(ChangeActionButtonOnPhase);

            _events.GetEvent<LicenseStatus>().Subscribe(status =>
            {
                ValidLicense = status;
            });
            
            _events.GetEvent<BtnTriggerAction>().Subscribe(ActionButtonEventHandler);
            
            // Logo clears the title and sets IsOnDashboard to Hidden; Login, Dashboard and
            // FlightSearch show their description as the title but stay Hidden; every other tab is
            // Visible.
            _events.GetEvent<ChangeTab>().Subscribe(tab =>
            {
                if (tab == SelectedTab.Logo)
                {
                    TabTitle = "";
                    IsOnDashboard = Visibility.Hidden;
                }
                else
                {
                    TabTitle = tab.Description();
                    if (tab is SelectedTab.Login or SelectedTab.Dashboard or SelectedTab.FlightSearch)
                    {
                        IsOnDashboard = Visibility.Hidden;
                    }
                    else
                    {
                        IsOnDashboard = Visibility.Visible;
                    }
                }
            });
            
            _events.GetEvent<UpdateUser>().Subscribe(user =>
            {
                User = user;
            });

            ActionCommand = new DelegateCommand<string>(ActionButtonEventHandler);
            NavigationCommand = new DelegateCommand<string>(NavigationButtonEventHandler);
        }

        /// <summary>
        /// The listed early phases publish StartFlight, LandingSuccessful and FlightComplete
        /// publish FilePirep, and Reset publishes CancelFlight; any other phase leaves the button
        /// unchanged. Publishing instead of setting the text keeps ActionButtonChangeText the only
        /// place in this class that writes the caption.
        /// </summary>
        private void ChangeActionButtonOnPhase(States phase)
        {
            switch (phase)
            {
                default:
                    break;
                case States.PilotLoggedIn:
                case States.BidSelected:
                case States.PreFlightChecksComplete:
                case States.TaxiOut:
                case States.PushBackComplete:
                    _events.GetEvent<ChangeActionButton>().Publish(ActionButton.StartFlight);
                    break;
                case States.LandingSuccessful:
                case States.FlightComplete:
                _events.GetEvent<ChangeActionButton>().Publish(ActionButton.FilePirep);
                    break;
                
                case States.Reset:
                    _events.GetEvent<ChangeActionButton>().Publish(ActionButton.CancelFlight);
                    break;
            }
        }

        private void NavigationButtonEventHandler(string tabName)
        {
            // If the name does not parse, tab holds the enum's default value and that tab is still
            // published.
            Enum.TryParse(tabName, out SelectedTab tab);
            _events.GetEvent<ChangeTab>().Publish(tab);
        }

        private void ActionButtonChangeText(ActionButton action)
        {
             ActionButtonText = action.Description();
        }

        private void ActionButtonEventHandler(string actionButton)
        {
            // The command argument is not used; the controller receives the current caption, for
            // example the description of ActionButton.FilePirep after LandingSuccessful.
            _pirepController.ActionButtonEventHandler(ActionButtonText);
        }

        private void ClearFlight(bool a)
        {
            // Resetting a flight returns the button to ActionButton.Ready through the same event
            // path that phase changes use.
            _events.GetEvent<ChangeActionButton>().Publish(ActionButton.Ready);
        }
    }
}
