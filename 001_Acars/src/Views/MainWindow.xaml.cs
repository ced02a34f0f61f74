/*
 * Hosts the application's main shell: it routes navigation, dialogs and start-up work through
 * Prism events and forwards SimConnect window messages to the sim manager. The constructor
 * registers event listeners and region views, then starts Bootstrap without awaiting it. Bootstrap
 * waits until ContentRendered completes the render task, then finishes configuration and offers to
 * resume a saved PIREP. Message, progress and prompt dialogs all share one static semaphore, so
 * only one is awaited at a time. The current tab, an error to show after rendering, and the
 * scenery-update flag are set during start-up and read once the window has rendered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Acars.AirportDatabase;
using Acars.ApiClient;
using Acars.Events;
using Acars.Models;
using Acars.SimClient;
using Acars.Services;
using Acars.Services.Interface;
using Acars.Utils;
using Acars.Views.Components;
using Acars.Views.Dialogs;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.SimObjects;
using AcarsLib.Utils;
using ModernWpf.Controls;
using NLog;
using Prism.Events;
using Prism.Regions;
using NavigationView = ModernWpf.Controls.NavigationView;
using NavigationViewItemSeparator = ModernWpf.Controls.NavigationViewItemSeparator;
using UserTheme = Acars.Views.Components.UserTheme;

namespace Acars.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        ///     Message Number expected by SimConnect for events
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402; // 1026, not sure what the magic part is

        /// <summary>
        /// Class-wide logger used for start-up, navigation and PIREP decisions.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static gate with a count of one, shared by every dialog this window shows (message box,
        /// progress, cancel, scenery and resume prompts), so their ShowAsync calls never overlap,
        /// even across instances.
        /// </summary>
        private static readonly SemaphoreSlim SemaphoreSlim = new(1, 1);

        private readonly IRegionManager _regionManager;

        private readonly AirportDatabase.AirportDatabase _airportDatabase;
        private readonly AppStateManager _appStateManager;
        private readonly AppConfig _appConfig;
        private readonly IApiClient _apiClient;
        private readonly IAppService _appService;
        private readonly IEventAggregator _events;
        private readonly PirepService _pirepService;
        private readonly ISimManager _simManager;
        /// <summary>
        /// Computed by Bootstrap before its first wait, so it is already set when ContentRendered
        /// reads it to decide whether to prompt before loading the airport database.
        /// </summary>
        private bool _promptForSceneryUpdate;
        /// <summary>
        /// Single data window instance; null until first opened and cleared again when that window
        /// closes.
        /// </summary>
        private DataWindow _dataWindow;
        /// <summary>
        /// Non-null while a progress dialog is requested and not yet closed; ShowMessageBox drops
        /// messages while it is set.
        /// </summary>
        private ProgressBarDialog _progressDialog;

        /// <summary>
        /// Tab to show after rendering; Bootstrap moves it to Settings when loading failed, so the
        /// user lands where the problem can be fixed.
        /// </summary>
        private SelectedTab _currentTab = SelectedTab.Dashboard;

        /// <summary>
        /// Cached ChangeTab event, used when the settings entry is picked in the navigation view.
        /// </summary>
        private readonly ChangeTab _eventChangeTab;
        /// <summary>
        /// Last message dialog created by ShowMessageBox; the other prompts hide it if it is
        /// visible before queuing on the semaphore.
        /// </summary>
        private ContentDialog _messageBox;
        /// <summary>
        /// Empty means nothing to report; otherwise ContentRendered shows it as an error once the
        /// window is on screen.
        /// </summary>
        private string _errorMessageOnRender = "";

        /// <summary>
        /// Bootstrap waits on every task in this map before finishing start-up; the single
        /// WindowRendered entry is completed by ContentRendered.
        /// </summary>
        private Dictionary<string, TaskCompletionSource<bool>> _windowLoadCompleted = new()
        {
            { "WindowRendered", new TaskCompletionSource<bool>() }
        };

        /// <summary>
        /// Window source whose hook receives SimConnect messages; null until OnSourceInitialized
        /// runs or if no handle was obtained.
        /// </summary>
        private HwndSource _source;

        #region Constructors and Destructors

        public MainWindow(IRegionManager regionManager, AppStateManager appStateManager, IEventAggregator events,
            AirportDatabase.AirportDatabase airportDatabase, AppConfig appConfig, IAppService appService, PirepService pirepService, ISimManager simManager, IApiClient apiClient)
        {
            // Must run first so the named controls from the markup exist before anything touches
            // them.
            InitializeComponent();

            _events = events;
            _airportDatabase = airportDatabase;
            _appConfig = appConfig;
            _appService = appService;
            _appStateManager = appStateManager;
            _pirepService = pirepService;
            _simManager = simManager;
            _apiClient = apiClient;

            _regionManager = regionManager;
            _eventChangeTab = _events.GetEvent<ChangeTab>();

            // Listeners are registered before the views and Bootstrap, so events those publish
            // during start-up already reach this window.
            RegisterListeners();

            // Every view is registered in MainRegion up front; ChangeTab later switches between
            // them by type name.
            regionManager.RegisterViewWithRegion("MainRegion", typeof(Dashboard));
            regionManager.RegisterViewWithRegion("MainRegion", typeof(AcarsForm));
            regionManager.RegisterViewWithRegion("MainRegion", typeof(FlightSearch));
            regionManager.RegisterViewWithRegion("MainRegion", typeof(LiveFlight));
            regionManager.RegisterViewWithRegion("MainRegion", typeof(Briefing));
            regionManager.RegisterViewWithRegion("MainRegion", typeof(Settings));
            regionManager.RegisterViewWithRegion("MainRegion", typeof(Summary));

#pragma warning disable CS4014
            // Started without awaiting: it runs synchronously up to its wait on the render task
            // and resumes after ContentRendered, so the constructor returns before start-up is
            // complete.
            Bootstrap();
#pragma warning restore CS4014
            // Assigned after Bootstrap's synchronous part has already run.
            _appStateManager.Timer = new AppTimer(_events);
        }

        ~MainWindow()
        {
            // The hook is only added when OnSourceInitialized obtained a source, so it is only
            // removed in that case.
            if (_source != null)
            {
                _source.RemoveHook(WndProc);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        #region "App Initialization"

        /// <summary>
        ///     Used to refresh an already minimized window
        /// </summary>
        public void BringToForeground()
        {
            // A minimized or hidden window is shown and restored first, since activating it alone
            // would leave it off screen.
            if (WindowState == WindowState.Minimized || Visibility == Visibility.Hidden)
            {
                Show();
                WindowState = WindowState.Normal;
            }

            // According to some sources these steps gurantee that an app will be brought to foreground.
            Activate();
            // Toggling Topmost on and straight off lifts the window above others without leaving
            // it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        private async Task Bootstrap()
        {
            // Don't want thus in DashB
            if (!_appService.IsLoaded)
            {
                // If the app service failed to load, start-up stops here: the error is kept for
                // display after rendering, Settings becomes the start tab, and WindowLoaded is
                // published without waiting for rendering or checking for a PIREP.
                _errorMessageOnRender = _appService.LoadingError;
                _currentTab = SelectedTab.Settings;
                _events.GetEvent<WindowLoaded>().Publish(true);
                return;
            }

            _appService.LoadNews();

            // Get it out of the way and loaded
            _currentTab = SelectedTab.Dashboard;

            try
            {
                // Runs before the first wait, so ContentRendered always sees the final flag; an IO
                // failure also sends the user to Settings, while any other failure only reports
                // its message.
                _promptForSceneryUpdate = CheckForSceneryUpdate();
            }
            catch (IOException x)
            {
                _errorMessageOnRender = x.Message;
                _currentTab = SelectedTab.Settings;
            }
            catch (Exception x)
            {
                _errorMessageOnRender = x.Message;
            }

            // We need this done before we tell auth we are loaded so setting page gets what it needs (token field)
            var toWait = new List<Task>();
            foreach (var wc in _windowLoadCompleted.Values)
            {
                toWait.Add(wc.Task);
            }

            // Resumes only after ContentRendered has completed the WindowRendered task.
            await Task.WhenAll(toWait);

            // Bootstrap is not awaited, so a failure here is reported instead of being lost in
            // its task.
            try
            {
                // Configuration is completed and WindowLoaded published before the PIREP check, so
                // listeners are ready before a flight may be loaded or resumed.
                _appService.CompleteApplicationConfigurationAfterLoad();
                _events.GetEvent<WindowLoaded>().Publish(true);

                // After everything is setup, try and load a pirep and attach to it as necessary
                await CheckForPirepLoadOrResume();
            }
            catch (Exception x)
            {
                Log.Error(x, "Error completing start-up");
                ShowErrorMessage(x.Message);
            }
        }

        /// <summary>
        /// Register all of the event listeners this window is subscribing to
        /// </summary>
        private void RegisterListeners()
        {
            // Tab changes and progress dialogs are handled on the UI thread; the other handlers
            // run on the publisher's thread, and ShowMessageBox dispatches its own work to the
            // main thread.
            _events.GetEvent<ChangeTab>().Subscribe(ChangeTab, ThreadOption.UIThread);
            _events.GetEvent<DataWindowToggle>().Subscribe(OpenDataWindow);
            _events.GetEvent<Acars.Events.MessageBox>().Subscribe(ShowMessageBox);
            // Async handlers are wrapped in lambdas so the subscription accepts them; the returned
            // task is not observed by the event.
            _events.GetEvent<UserConfirmCancellation>().Subscribe(async (b) => { await UserConfirmCancellation(b); });

            _events.GetEvent<PromptForSceneryUpdate>().Subscribe(async (b) => { await PromptForSceneryUpdateEvent(b); });
            _events.GetEvent<ProgressShow>()
                .Subscribe(async (p) => { await ShowProgressBox(p); }, ThreadOption.UIThread);
            _events.GetEvent<ErrorMessage>().Subscribe(ShowErrorMessage);
            _events.GetEvent<ConfigLoaded>().Subscribe(config => { });

            _events.GetEvent<ChangeApplicationTheme>().Subscribe((theme) =>
            {
                ThemeManagerProxy.Current.UpdateApplicationTheme(theme);
            });
        }
        #endregion

        /// <summary>
        /// The window handle exists only from this point, so the SimConnect hook cannot be set up
        /// in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Initialize Window Handle used by SimManager and register hook
            _source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (_source == null)
            {
                // Without a source there is no hook and the sim manager gets no handle, so
                // SimConnect messages will not reach it.
                Log.Fatal("Could not get window pointer");
                return;
            }

            // Passing the handle after the hook is in place means a connection that is already
            // open can deliver messages at once.
            _source.AddHook(WndProc);
            // This is needed in case SimConnect is already open.
            _simManager.SetWindowHandle(_source.Handle);
        }

        private IntPtr WndProc(IntPtr hWnd, int iMsg, IntPtr hWParam, IntPtr hLParam, ref bool bHandled)
        {
            // Other messages stay unhandled so normal window processing continues.
            bHandled = false;

            if (iMsg != WM_USER_SIMCONNECT)
            {
                return IntPtr.Zero;
            }

            // Only the SimConnect user message is forwarded, letting the sim manager process its
            // pending data; the message is then marked handled.
            _simManager.ReceiveSimConnectMessage();
            bHandled = true;

            return IntPtr.Zero;
        }

        private void ShowErrorMessage(string message)
        {
            // Every error uses the same dialog as plain messages, so it is subject to the same
            // drop rules.
            ShowMessageBox(new MessageBoxProperty()
            {
                Title = "Error",
                Message = message
            });
        }
        private void ShowMessageBox(MessageBoxProperty msg)
        {
            // Marshalled to the main thread because publishers may call this from any thread.
            DispatcherHelper.RunOnMainThread(async () =>
            {
                Log.Info($"MessageBox, message={msg.Message}");
                // A new message is dropped, only logged, while a message dialog is visible or a
                // progress dialog is open; messages are not queued.
                if (_messageBox != null && _messageBox.IsVisible)
                {
                    return;
                }
                if (_progressDialog != null)
                {
                    return;
                }

                _messageBox?.Hide();
                // Waits for any other dialog holding the shared semaphore before creating the new
                // one.
                await SemaphoreSlim.WaitAsync();
                _messageBox = new ContentDialog
                {
                    Title = msg.Title,
                    Content = msg.Message,
                    PrimaryButtonText = "Ok",
                    IsSecondaryButtonEnabled = false,
                    DefaultButton = ContentDialogButton.Primary,
                    Owner = Application.Current.MainWindow
                };

                // A failure to show is ignored, but the semaphore is always released so later
                // dialogs are not blocked.
                try
                {
                    await _messageBox.ShowAsync();
                }
                catch (Exception)
                {
                    //nothing
                }
                finally
                {
                    SemaphoreSlim.Release();
                }
            });
        }

        #region "Event Handlers"
        /// <summary>
        /// Navigates once the content control exists, using whatever tab start-up has chosen.
        /// </summary>
        private void MainContentControl_Loaded(object sender, RoutedEventArgs e)
        {
            ChangeTab(_currentTab);
        }

        private void AppNavigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            if (args.IsSettingsSelected)
            {
                // The settings entry has no tag, so it is detected through the event args and
                // published directly.
                _eventChangeTab.Publish(SelectedTab.Settings);
                SentryMetrics.AddBreadcrumb(SentryMetrics.Category.UserAction,
                    SelectedTab.Settings.Description());
                return;
            }

            // Separators carry no tab and are ignored.
            if (args.SelectedItem is NavigationViewItemSeparator)
            {
                return;
            }

            var item = (string)((NavigationViewItem)args.SelectedItem!).Tag;

            // The action button lives in the menu but is handled by its own click handlers, not as
            // a tab.
            if (item == "ActionButton")
            {
                return;
            }

            // Parse to tab
            Enum.TryParse(item, out SelectedTab tab);

            // While loading has failed, the selection is forced back to Settings and no tab change
            // is published.
            if (tab != SelectedTab.Settings && !_appService.IsLoaded)
            {
                AppNavigation.SelectedItem = AppNavigation.SettingsItem;
                Log.Debug("No settings file found, not leaving settings page");
                return;
            }

            _events.GetEvent<ChangeTab>().Publish(tab);
            SentryMetrics.AddBreadcrumb(SentryMetrics.Category.UserAction, tab.Description());


        }
        #endregion

        #region "UI Control and Event Publishing"

        /// <summary>
        /// Change to the specified tab (Called through the ChangeTab event)
        /// </summary>
        /// <param name="tab">Tab to change to</param>
        private void ChangeTab(SelectedTab tab)
        {
            // Guards callers that publish ChangeTab directly, not only menu clicks: every tab
            // except Settings is refused while the app is not loaded.
            if (tab != SelectedTab.Settings && !_appService.IsLoaded)
            {
                Log.Debug("No settings file found, not leaving settings page");
                return;
            }

            _currentTab = tab;

            switch (tab)
            {
                case SelectedTab.Dashboard:
                    _regionManager.RequestNavigate("MainRegion", new Uri(nameof(Dashboard), UriKind.Relative));
                    break;

                case SelectedTab.Acars:
                    _regionManager.RequestNavigate("MainRegion", new Uri(nameof(AcarsForm), UriKind.Relative));
                    break;

                case SelectedTab.LiveFlight:
                    _regionManager.RequestNavigate("MainRegion", new Uri(nameof(LiveFlight), UriKind.Relative));
                    break;

                case SelectedTab.Search:
                    _regionManager.RequestNavigate("MainRegion", new Uri(nameof(FlightSearch), UriKind.Relative));
                    // Search also publishes FlightSearchClicked so the search view can react each
                    // time it is opened.
                    _events.GetEvent<FlightSearchClicked>().Publish(true);
                    break;

                case SelectedTab.Briefing:
                    _regionManager.RequestNavigate("MainRegion", new Uri(nameof(Briefing), UriKind.Relative));
                    break;

                case SelectedTab.Summary:
                    _regionManager.RequestNavigate("MainRegion", new Uri(nameof(Summary), UriKind.Relative));
                    break;

                case SelectedTab.Settings:
                    _regionManager.RequestNavigate("MainRegion", new Uri(nameof(Settings), UriKind.Relative));
                    break;

                // Unlisted tab values fall back to the dashboard view.
                default:
                    // Default to dashboard
                    _regionManager.RequestNavigate("MainRegion", new Uri(nameof(Dashboard), UriKind.Relative));
                    break;
            }

            try
            {
                // For every tab but Settings the enum's numeric value is used as the menu index,
                // so menu item order must follow the enum order; an index beyond the menu leaves
                // the selection unchanged.
                AppNavigation.SelectedItem = tab switch
                {
                    SelectedTab.Settings => AppNavigation.SettingsItem,
                    _ => AppNavigation.MenuItems[(int)tab]
                };
            }
            catch (ArgumentOutOfRangeException)
            {
                // no-op
            }
        }
        /// <summary>
        /// Returns true only when the sim type is not PrepareD3d, the config enables the check and
        /// the database reports modified scenery; if the flag is off, the database is never
        /// queried.
        /// </summary>
        private bool CheckForSceneryUpdate()
        {
            if (_appStateManager.Settings.SimType == SimType.PrepareD3d)
            {
                return false;
            }

            return _appConfig.CheckSceneryUpdate && _airportDatabase.IsSceneryModified(_appStateManager.Settings.SimType);
        }

        private async Task ShowProgressBox(ProgressProperty prop)
        {
            // Progress requests, both open and close, are ignored while a message dialog is
            // visible.
            if (_messageBox != null && _messageBox.IsVisible)
            {
                return;
            }

            // A close request hides the open dialog and clears the field; if none is open it does
            // nothing.
            if (!prop.Open)
            {
                if (_progressDialog == null)
                {
                    return;
                }

                _progressDialog.Hide();
                _progressDialog = null;
                return;
            }

            // Only one progress dialog at a time; a second open request is dropped, not queued.
            if (_progressDialog != null)
            {
                return;
            }

            // Set before waiting, so a close request that arrives meanwhile clears it and the
            // dialog is then not shown.
            var dialog = _progressDialog = new ProgressBarDialog
            {
                Title = prop.Title,
                Content = prop.Message,
                Owner = Application.Current.MainWindow
            };

            // Example: open is requested, then close arrives while this waits; the field is now
            // null, the identity check fails, and the semaphore is released without showing
            // anything.
            await SemaphoreSlim.WaitAsync();

            try
            {
                if (_progressDialog == dialog)
                {
                    await dialog.ShowAsync();
                }
            }
            finally
            {
                SemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Loads a bid by id and publishes its flight; with change_to_form it also switches to the
        /// Acars tab. A missing bid is reported to the user and nothing is published.
        /// </summary>
        private async Task LoadBid(string bidId, bool change_to_form = false)
        {
            var bid = await _apiClient.GetBid(bidId);

            if (bid == null)
            {
                Log.Info($"Could not find data for bid, id={bidId}");
                _appStateManager.InAppNotifier.Error($"Bid {bidId} could not be found");
                return;
            }

            Log.Info($"Flight found for bid, loading {bid.Flight.RemoteId}");
            _events.GetEvent<LoadFlight>().Publish(bid.Flight);
            if (change_to_form)
            {
                _events.GetEvent<ChangeTab>().Publish(SelectedTab.Acars);
            }
        }

        /// <summary>
        /// Same flow as LoadBid, but fetches the flight directly by its id.
        /// </summary>
        private async Task LoadFlight(string flightId, bool change_to_form = false)
        {
            var flight = await _apiClient.GetFlight(flightId);

            if (flight == null)
            {
                Log.Info($"Could not find flight, id={flightId}");
                _appStateManager.InAppNotifier.Error($"Flight {flightId} could not be found");
                return;
            }

            Log.Info($"Flight found for id, loading {flight.RemoteId}");
            _events.GetEvent<LoadFlight>().Publish(flight);
            if (change_to_form)
            {
                _events.GetEvent<ChangeTab>().Publish(SelectedTab.Acars);
            }
        }
        /// <summary>
        /// Runs once at start-up. With no saved PIREP, the launch arguments decide whether to load
        /// a bid or a flight; otherwise the local PIREP is checked against the remote copy before
        /// offering to resume.
        /// </summary>
        private async Task CheckForPirepLoadOrResume()
        {
            var pirep = _pirepService.Load();
            if (pirep == null)
            {
                var parsedArgs = AppArgs.ParseUriArgs(Environment.GetCommandLineArgs());
                if (parsedArgs.IsFilled)
                {
                    // If both ids are present, both are loaded in turn; the flight loads last and
                    // each switches to the Acars tab.
                    if (!string.IsNullOrEmpty(parsedArgs.BidId))
                    {
                        Log.Info($"Got bid id arg {parsedArgs.BidId}, loading bid");
                        await LoadBid(parsedArgs.BidId, true);
                    }

                    if (!string.IsNullOrEmpty(parsedArgs.FlightId))
                    {
                        Log.Info($"Got flight id arg of {parsedArgs.FlightId}, loading flight");
                        await LoadFlight(parsedArgs.FlightId, true);
                    }
                }

                return;
            }

            Log.Info($"Checking PIREP status, id={pirep.Id}, state={pirep.State.Description()}");

            var remotePirep = await _pirepService.GetPirepFromApi(pirep.RemoteId);

            if (remotePirep == null)
            {
                // A saved PIREP with no remote copy is deleted locally without asking.
                var message = "Remote PIREP not found, assuming deleted remotely";
                Log.Info(message);
                _appStateManager.InAppNotifier.Error(message);
                _pirepService.Delete(pirep);
                return;
            }

            // Only remote states InProgress and OnHold keep the local PIREP; any other remote
            // state deletes it locally and stops.
            if (remotePirep.PirepStatus is not PirepStatus.InProgress and not PirepStatus.OnHold)
            {
                Log.Info($"Remote PIREP state={remotePirep.PirepStatus}, removing locally");
                _pirepService.Delete(pirep);
                return;
            }

            // Example: remote OnHold and local state neither Cancelled nor Filed prompts the user;
            // Yes makes it the current PIREP and publishes resume, No publishes cancel. A local
            // Cancelled or Filed PIREP is cancelled without a prompt.
            if (pirep.State is not PirepState.Cancelled and not PirepState.Filed)
            {
                Log.Info("PIREP not marked as cancelled, prompting resume");
                var resume = await PromptForResumePirep(pirep);
                if (resume)
                {
                    _appStateManager.Pirep = pirep;
                    _events.GetEvent<ControllerResumeFlight>().Publish(pirep);
                }
                else
                {
                    _events.GetEvent<ControllerCancelFlight>().Publish(pirep);
                }
            }
            else
            {
                Log.Info("Last PIREP was marked as CANCELLED or FILED");
                _events.GetEvent<ControllerCancelFlight>().Publish(pirep);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Each shutdown step has its own try, so one failure does not skip the later steps or
            // the process exit.
            try
            {
                _simManager.Stop();
                _dataWindow?.Close();
                _appStateManager.DiscordClient?.Stop();
            }
            catch
            {
                // no-op
            }

            try
            {
                // Logging is shut down here, so the later steps write no log entries.
                LogManager.Shutdown();
            }
            catch
            {
                // no-op
            }

            try
            {
                _appStateManager.InAppNotifier.Dispose();
            }
            catch
            {
                // no-op
            }

            // The process is ended explicitly after cleanup, by one of two paths depending on
            // whether a Windows Forms message loop is running.
            if (System.Windows.Forms.Application.MessageLoop)
            {
                // WinForms app
                System.Windows.Forms.Application.Exit();
            }
            else
            {
                // Console app
                Environment.Exit(0);
            }
        }

        private void OpenDataWindow(bool open)
        {
            // The first request creates the window at the main window's left edge and half its
            // height down; for example Top 100 and Height 600 give Top 400.
            if (_dataWindow == null)
            {
                _dataWindow = new DataWindow(_events)
                {
                    Top = Top + ((Height / 2)),
                    Left = Left
                };

                // Clearing the field on close makes the next request create a new window rather
                // than reuse a closed one.
                _dataWindow.Closed += (_, _) =>
                {
                    _dataWindow = null;
                };
                _dataWindow.Show();
            }
            else
            {
                // An existing window is shown and brought to the front, not recreated.
                _dataWindow.Show();
                _dataWindow.Activate();
            }
        }

        private async Task UserConfirmCancellation(bool a)
        {
            // A visible message dialog is hidden first so that its pending show can finish and
            // release the shared semaphore before this prompt waits on it.
            if (_messageBox != null && _messageBox.IsVisible)
            {
                _messageBox.Hide();
            }

            await SemaphoreSlim.WaitAsync();
            var messageBox = new ContentDialog
            {
                Title = "Cancel Flight?",
                Content = "Are you sure you want to cancel this in-progress flight?",
                PrimaryButtonText = "Yes",
                SecondaryButtonText = "No",
                DefaultButton = ContentDialogButton.Secondary,
                Owner = Application.Current.MainWindow
            };

            try
            {
                var result = await messageBox.ShowAsync();
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }

                // Cancels whichever PIREP is current at the moment of confirmation.
                _events.GetEvent<ControllerCancelFlight>().Publish(_appStateManager.Pirep);
            }
            finally
            {
                SemaphoreSlim.Release();
            }
        }

        private async Task<bool> UserRequestReloadScenery()
        {
            if (_messageBox != null && _messageBox.IsVisible)
            {
                _messageBox.Hide();
            }

            // PrepareD3d is never prompted; returns false before taking the semaphore.
            if (_appStateManager.Settings.SimType == SimType.PrepareD3d)
            {
                return false;
            }

            await SemaphoreSlim.WaitAsync();
            var messageBox = new ContentDialog
            {
                Title = "Scenery Change Detected",
                Content = "Looks like the scenery files may have changed, would you like to re-scan?",
                PrimaryButtonText = "Yes",
                SecondaryButtonText = "No",
                DefaultButton = ContentDialogButton.Secondary,
                Owner = Application.Current.MainWindow
            };

            try
            {
                var result = await messageBox.ShowAsync();

                if (result != ContentDialogResult.Primary)
                {
                    // User chose not to reload, save the current scenery state so we don't ask again
                    _airportDatabase.SaveSceneryChecksum(_appStateManager.Settings.SimType);
                    // Saving the checksum for the current sim type means the same scenery will not
                    // trigger the prompt again.
                    return false;
                }

                // Returns true once a resync is requested, so callers skip loading the database
                // themselves.
                _events.GetEvent<ResyncScenery>().Publish(true);
                return true;
            }
            finally
            {
                SemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Re-runs the scenery check on request; without changes nothing happens, and a declined
        /// rescan loads the existing database instead.
        /// </summary>
        private async Task PromptForSceneryUpdateEvent(bool a)
        {
            try
            {
                if (!CheckForSceneryUpdate())
                {
                    return;
                }

                var scanned = await UserRequestReloadScenery();

                if (scanned)
                {
                    return;
                }

                // Declining the rescan still loads the current database.
                _airportDatabase.Load();
                _appStateManager.AddLog($"Loaded {_airportDatabase.Airports.Count} airports");
            }
            catch (IOException x)
            {
                // Database load failures here only show an error; the app keeps running.
                ShowErrorMessage("Could not load database: " + x.Message);
            }
            catch (UnauthorizedAccessException x)
            {
                ShowErrorMessage("Could not load database: " + x.Message);
            }
        }

        /// <summary>
        /// Asks whether to resume the found flight and returns true only for Yes; the semaphore is
        /// held for the whole prompt.
        /// </summary>
        private async Task<bool> PromptForResumePirep(Pirep pirep)
        {
            if (_messageBox != null && _messageBox.IsVisible)
            {
                _messageBox.Hide();
            }

            await SemaphoreSlim.WaitAsync();
            try
            {
                var message =
                    $"A flight from {pirep.DepartureIcao} to {pirep.ArrivalIcao} was found in progress. Do you want to resume?";
                var messageBox = new ContentDialog
                {
                    Title = "Resume Flight?",
                    Content = message,
                    PrimaryButtonText = "Yes",
                    SecondaryButtonText = "No",
                    DefaultButton = ContentDialogButton.Secondary,
                    Owner = Application.Current.MainWindow
                };

                var result = await messageBox.ShowAsync();
                return result == ContentDialogResult.Primary;
            }
            finally
            {
                SemaphoreSlim.Release();
            }
        }

        private async void metroWindow_ContentRendered(object sender, EventArgs e)
        {
            // Completes the task Bootstrap waits on, letting start-up continue now that the window
            // is visible.
            _windowLoadCompleted["WindowRendered"].TrySetResult(true);

            // The tab is applied directly and also published, so ChangeTab runs here and again
            // through its subscriber.
            ChangeTab(_currentTab);
            _events.GetEvent<ChangeTab>().Publish(_currentTab);

            if (!string.IsNullOrEmpty(_errorMessageOnRender))
            {
                ShowErrorMessage(_errorMessageOnRender);
            }

            // On the Settings tab, start-up stops before loading the airport database.
            if (_currentTab == SelectedTab.Settings)
            {
                return;
            }

            if (_promptForSceneryUpdate)
            {
                // We still want the airport database to load so we can do searches while waiting
                Log.Info("Prompting for scenery reload");
                // The database is loaded only when the rescan is declined; an accepted rescan is
                // left to the ResyncScenery handler.
                var doScan = await UserRequestReloadScenery();
                if (!doScan)
                {
                    try
                    {
                        _airportDatabase.Load();
                    }
                    catch (IOException x)
                    {
                        // At start-up a database load failure is fatal: a plain message box is
                        // shown and the process exits.
                        System.Windows.MessageBox.Show("Could not load database: " + x.Message);
                        Environment.Exit(0);
                    }
                    catch (UnauthorizedAccessException x)
                    {
                        System.Windows.MessageBox.Show("Could not load database: " + x.Message);
                        Environment.Exit(0);
                    }

                    _appStateManager.AddLog($"Loaded {_airportDatabase.Airports.Count} airports");
                }
            }
            else
            {
                try
                {
                    _airportDatabase.Load();
                }
                catch (IOException x)
                {
                    System.Windows.MessageBox.Show("Could not load database: " + x.Message);
                    Environment.Exit(0);
                }
                catch (UnauthorizedAccessException x)
                {
                    System.Windows.MessageBox.Show("Could not load database: " + x.Message);
                    Environment.Exit(0);
                }

                _appStateManager.AddLog($"Loaded {_airportDatabase.Airports.Count} airports");
            }
        }

        private void metroWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Keeps the data window active whenever the main window's visibility changes.
            _dataWindow?.Activate();
        }

        private void NavigationViewItem_ActionButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Publishes the button's current caption as the action name; the cast requires the
            // content to be a string.
            _events.GetEvent<BtnTriggerAction>().Publish((string)btnActionLowerGrid.Content);
        }

        private void btnActionLowerGrid_Click(object sender, RoutedEventArgs e)
        {
            // Same action as the menu entry's mouse-down handler, triggered by a normal click.
            _events.GetEvent<BtnTriggerAction>().Publish((string)btnActionLowerGrid.Content);
        }

        private void btnActionLowerGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }
        #endregion
    }
}
