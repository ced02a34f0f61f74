/*
 * Drives the main shell: it turns aggregator events into navigation, dialogs and the data window,
 * and forwards the sim client's window messages. Bootstrap runs first and picks the starting tab
 * and whether to prompt about scenery. ContentRendered then navigates to that tab, loads airports
 * and offers to resume a stored PIREP. Every dialog shown here (message box, progress,
 * confirmations) waits on one shared static semaphore, so only one is open at a time. While a
 * dialog is open, new message boxes and progress requests are dropped. Confirmation prompts
 * instead hide a visible message box so that its gate slot is freed.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using AcarsLib.Enums;
using Acars.AirportDatabase;
using Acars.Events;
using Acars.Models;
using Acars.Services;
using Acars.Services.Interface;
using Acars.SimClient;
using Acars.Utils;
using Acars.Views;
using Acars.Views.Dialogs;
using ModernWpf.Controls;
using NLog;
using Prism.Events;
using Prism.Regions;
using AcarsLib.Enums.Extensions;
using SelectedTab = AcarsLib.Enums.SelectedTab;

namespace Acars
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Class-level NLog logger, flushed by LogManager.Shutdown when the window closes.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// WndProc compares every incoming message to this id to decide when to pump SimConnect.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402;
        private readonly IRegionManager _regionManager;
        private readonly AirportDatabase.AirportDatabase _airportDatabase;
        private readonly AppStateManager _appStateManager;
        private readonly AppConfig _appConfig;
        private readonly IAppService _appService;
        private readonly IEventAggregator _events;
        private readonly PirepService _pirepService;
        private readonly Lib.UpdateCheck _updateCheck;
        private readonly ISimClient _simClient;
        /// <summary>
        /// Set by Bootstrap and read once in ContentRendered, after the window is visible, to
        /// decide between prompting and loading airports directly.
        /// </summary>
        private bool PromptForSceneryUpdate;
        /// <summary>
        /// Null whenever no data window exists; its Closed handler resets it so the next toggle
        /// builds a fresh window.
        /// </summary>
        private DataWindow dataWindow;
        /// <summary>
        /// Non-null from the moment an open request is accepted until a close request clears it;
        /// while set, message boxes are dropped.
        /// </summary>
        private ProgressBarDialog progressDialog;
        /// <summary>
        /// Set by Bootstrap and ChangeTab; replayed when the content control loads and when the
        /// window first renders.
        /// </summary>
        private SelectedTab _currentTab;
        private readonly ChangeTab eventChangeTab;
        /// <summary>
        /// Most recent message box; its visibility decides whether new messages are dropped or
        /// confirmation prompts must hide it first.
        /// </summary>
        private ModernWpf.Controls.ContentDialog messageBox;
        /// <summary>
        /// Count of 1 makes this a single-slot gate shared by all dialog methods; being static, it
        /// is shared across instances too.
        /// </summary>
        private static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Uses Prism's default subscription options, so handlers run on the publishing thread;
        /// ShowMessageBox and ShowProgressBox marshal to the UI thread themselves.
        /// </summary>
        private void RegisterListeners()
        {
            _events.GetEvent<ChangeTab>().Subscribe(ChangeTab);
            _events.GetEvent<DataWindowToggle>().Subscribe(OpenDataWindow);
            _events.GetEvent<UserConfirmCancellation>().Subscribe(UserConfirmCancellation);
            _events.GetEvent<ProgressShow>().Subscribe(ShowProgressBox);
            _events.GetEvent<Events.MessageBox>().Subscribe(ShowMessageBox);
            _events.GetEvent<PromptForSceneryUpdate>().Subscribe(PromptForSceneryUpdateEvent);
            _events.GetEvent<ErrorMessage>().Subscribe(ShowErrorMessage);
        }

        protected HwndSource GetHWinSource()
        {
            return PresentationSource.FromVisual(this) as HwndSource;
        }

        /// <summary>
        /// The HWND only exists once the source is initialised, so the hook and the handle are set
        /// up here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            GetHWinSource().AddHook(WndProc);

            // Handing the handle to the sim client lets SimConnect post its notifications to this
            // window, which WndProc then picks up.
            _simClient.SetWindowHandle(GetHWinSource().Handle);
        }

        /// <summary>
        /// Returns zero and leaves bHandled false, so WPF still processes every message, including
        /// the SimConnect one.
        /// </summary>
        private IntPtr WndProc(IntPtr hWnd, int iMsg, IntPtr hWParam, IntPtr hLParam, ref bool bHandled)
        {
            // listener for SIMCONNECT messages
            if (iMsg == WM_USER_SIMCONNECT) _simClient.ReceiveSimConnectMessage();

            return IntPtr.Zero;
        }

        private void ShowErrorMessage(string message)
        {
            // Error messages go through the same drop and gate rules as any other message box.
            ShowMessageBox(new MessageBoxProperty
            {
                Title = "Error",
                Message = message
            });
        }

        /// <summary>
        /// Work runs on the UI thread; a message that can't be shown is only logged, not queued.
        /// </summary>
        private void ShowMessageBox(MessageBoxProperty msg)
        {
            Views.DispatcherHelper.RunOnMainThread(async () =>
            {
                Log.Info("MessageBox, message=" + msg.Message);

                // A visible message box means the new one is dropped rather than stacked.
                if (messageBox != null && messageBox.IsVisible)
                {
                    return;
                }

                // A pending or visible progress dialog also suppresses message boxes.
                if (progressDialog != null)
                {
                    return;
                }

                messageBox?.Hide();
                // Waits here behind any confirmation or progress dialog currently holding the
                // gate.
                await semaphoreSlim.WaitAsync();

                messageBox = new ModernWpf.Controls.ContentDialog
                {
                    Title = msg.Title,
                    Content = msg.Message,
                    PrimaryButtonText = "Ok",
                    IsSecondaryButtonEnabled = false,
                    DefaultButton = ModernWpf.Controls.ContentDialogButton.Primary,
                    Owner = Application.Current.MainWindow
                };

                // Any exception from showing is swallowed so the handler completes. The finally
                // releases the gate either way; otherwise every later dialog would wait forever.
                try
                {
                    await messageBox.ShowAsync();
                }
                catch (Exception)
                {
                }
                finally
                {
                    semaphoreSlim.Release();
                }
            });
        }


        /// <summary>
        /// Navigates to the tab chosen by Bootstrap once the region's host control exists.
        /// </summary>
        private void MainContentControl_Loaded(object sender, RoutedEventArgs e)
        {
            ChangeTab(_currentTab);
        }

        /// <summary>
        /// Publishes instead of calling ChangeTab directly, so every subscriber to ChangeTab sees
        /// the switch.
        /// </summary>
        private void AppNavigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            if (args.IsSettingsSelected)
            {
                eventChangeTab.Publish(SelectedTab.Settings);
                return;
            }

            var item = (NavigationViewItem)args.SelectedItem;
            var tag = (string)item.Tag;

            // The action-button item never navigates; its clicks are handled by the MouseDown and
            // Click handlers below.
            if (tag == "ActionButton")
            {
                return;
            }

            SelectedTab tab;
            // If the tag doesn't parse, tab keeps the enum's default (zero) value, and ChangeTab's
            // default branch still routes an unlisted value to Dashboard.
            Enum.TryParse<SelectedTab>(tag, out tab);
            eventChangeTab.Publish(tab);
        }

        private void ChangeTab(SelectedTab tab)
        {
            // Any tab other than Settings is refused until settings are complete, and _currentTab
            // is left unchanged. For example, with an empty API key, choosing Dashboard leaves the
            // region on Settings.
            if (tab != SelectedTab.Settings && !AreSettingsSaved())
            {
                Log.Debug("No settings file found, not leaving settings page");
                return;
            }

            _currentTab = tab;

            // Invoke is synchronous, so a caller on a background thread blocks until navigation
            // has been requested on the UI thread.
            Application.Current.Dispatcher?.Invoke(() =>
            {
                switch (tab)
                {
                    case SelectedTab.Dashboard:
                        {
                            _regionManager.RequestNavigate("MainRegion", new Uri("Dashboard", UriKind.RelativeOrAbsolute));
                        }
                        break;
                    case SelectedTab.Acars:
                        {
                            _regionManager.RequestNavigate("MainRegion", new Uri("AcarsForm", UriKind.RelativeOrAbsolute));
                        }
                        break;

                    case SelectedTab.LiveFlight:
                        {
                            _regionManager.RequestNavigate("MainRegion", new Uri("LiveFlight", UriKind.RelativeOrAbsolute));
                        }
                        break;

                    case SelectedTab.FlightSearch:
                        {
                            _regionManager.RequestNavigate("MainRegion", new Uri("FlightSearch", UriKind.RelativeOrAbsolute));
                            // Flight search also announces the click after requesting navigation.
                            _events.GetEvent<FlightSearchClicked>().Publish(true);
                        }
                        break;

                    case SelectedTab.Summary:
                        {
                            _regionManager.RequestNavigate("MainRegion", new Uri("Summary", UriKind.RelativeOrAbsolute));
                        }
                        break;

                    case SelectedTab.Settings:
                        {
                            _regionManager.RequestNavigate("MainRegion", new Uri("Settings", UriKind.RelativeOrAbsolute));
                        }
                        break;
                    // Any value not listed above falls back to Dashboard.
                    default:
                        {
                            _regionManager.RequestNavigate("MainRegion", new Uri("Dashboard", UriKind.RelativeOrAbsolute));
                        }
                        break;
                }
            });
        }

        /// <summary>
        ///     if settings are valid, navigate to the dashboard page
        ///     otherwise show the settings form
        /// </summary>
        public void Bootstrap()
        {
            // Runs before the settings check below.
            Configuration.Init();

            // Without complete settings, the app starts on Settings and skips both the scenery
            // check and the data load.
            if (!AreSettingsSaved())
            {
                _currentTab = SelectedTab.Settings;
                return;
            }

            _currentTab = SelectedTab.Dashboard;

            // checks for a scenery change, if so prompt about rescanning airports
            PromptForSceneryUpdate = CheckForSceneryUpdate();

            try
            {
                // api must load first
                _appService.LoadData();
            }
            catch (Exception e)
            {
                Log.Error("Error in API client; " + e.Message);

                _currentTab = SelectedTab.Settings;
            }
        }

        /// <summary>
        /// checks based on the app settings
        /// </summary>
        public bool CheckForSceneryUpdate()
        {
            // With the option off, this returns false without touching the airport database, so
            // neither startup nor the event handler prompts.
            if (!_appConfig.CheckSceneryUpdate)
            {
                return false;
            }

            return _airportDatabase.IsSceneryModified(_appStateManager.Settings.SimType);
        }

        /// <summary>
        /// Every check must pass, cheapest first. A missing settings.db, an empty airline URL or an
        /// empty API key each return false before the service is asked.
        /// </summary>
        protected bool AreSettingsSaved()
        {
            var dbPath = Files.DatabaseFilePath("settings.db");
            if (!System.IO.File.Exists(dbPath)) return false;
            if (string.IsNullOrEmpty(_appConfig.AirlineUrl)) return false;
            if (string.IsNullOrEmpty(_appConfig.ApiKey)) return false;

            return _appService.SettingsSaved();
        }

        private void ShowProgressBox(ProgressProperty prop)
        {
            // Both open and close requests are ignored while a message box is visible.
            Views.DispatcherHelper.RunOnMainThread(async () =>
            {
                if (messageBox != null && messageBox.IsVisible)
                {
                    return;
                }

                // A close request hides the dialog and clears the field; that clearing is what
                // cancels a show still waiting on the gate.
                if (!prop.Open)
                {
                    if (progressDialog != null)
                    {
                        progressDialog.Hide();
                        progressDialog = null;
                    }

                    return;
                }

                // A second open request while one is pending is ignored; it neither stacks nor
                // updates the title or text.
                if (progressDialog != null)
                {
                    return;
                }

                // Set before waiting on the gate, so a close request that arrives meanwhile clears
                // it and the dialog is then not shown.
                var dialog = progressDialog = new ProgressBarDialog
                {
                    Title = prop.Title,
                    Content = prop.Message,
                    Owner = Application.Current.MainWindow
                };

                // The gate stays held until the dialog closes, so confirmation prompts wait behind
                // a visible progress dialog.
                await semaphoreSlim.WaitAsync();

                try
                {
                    // Shows only if no close request replaced or cleared the field during the
                    // wait.
                    if (progressDialog == dialog)
                    {
                        await dialog.ShowAsync();
                    }
                }
                finally
                {
                    semaphoreSlim.Release();
                }
            });
        }

        /// <summary>
        /// Stops the sim client, the data window and the Discord client; any failure is ignored so
        /// shutdown still reaches the exit below.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                _simClient?.Stop();

                dataWindow?.Close();

                _appStateManager.DiscordClient?.Stop();
            }
            catch { }

            try
            {
                // Flushes pending log output before the process ends.
                NLog.LogManager.Shutdown();
            }
            catch { }

            // Shutdown ends the process outright when no WinForms loop runs.
            if (System.Windows.Forms.Application.MessageLoop)
            {
                System.Windows.Forms.Application.Exit();
            }
            else
            {
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// The parameter is not read: every call opens the window or brings the existing one
        /// forward.
        /// </summary>
        private void OpenDataWindow(bool Open)
        {
            if (dataWindow == null)
            {
                // Placed directly below the main window on the same left edge; for example, Top
                // 100 and Height 600 put it at Top 700.
                dataWindow = new DataWindow() { Top = Top + Height, Left = Left };
                // A closed WPF window can't be shown again, so clearing the field forces a new
                // instance next time.
                dataWindow.Closed += (a, b) => { dataWindow = null; };
                dataWindow.Show();
            }
            else
            {
                dataWindow.Show();
                dataWindow.Activate();
            }
        }

        /// <summary>
        /// The caller gets no result; confirming publishes a cancel for the flight held in app
        /// state.
        /// </summary>
        private async void UserConfirmCancellation(bool a)
        {
            // A visible message box holds the gate until its ShowAsync ends, so hiding it first
            // lets this prompt through.
            if (messageBox != null && messageBox.IsVisible)
            {
                messageBox.Hide();
            }

            await semaphoreSlim.WaitAsync();

            var dialog = new ModernWpf.Controls.ContentDialog
            {
                Title = "Resume Flight?",
                Content = $"Are you sure you want to cancel this in-progress flight?",
                PrimaryButtonText = "Yes",
                SecondaryButtonText = "No",
                DefaultButton = ModernWpf.Controls.ContentDialogButton.Primary,
                Owner = Application.Current.MainWindow
            };

            try
            {
                var result = await dialog.ShowAsync();

                // Choosing No, or dismissing the dialog any other way, leaves the flight running.
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }

                _events.GetEvent<ControllerCancelFlight>().Publish(_appStateManager.Pirep);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns true only when the user asks for a rescan; callers load airports themselves on
        /// false.
        /// </summary>
        private async Task<bool> UserRequestReloadScenery()
        {
            if (messageBox != null && messageBox.IsVisible)
            {
                messageBox.Hide();
            }

            await semaphoreSlim.WaitAsync();

            var dialog = new ModernWpf.Controls.ContentDialog
            {
                Title = "Scenery Change Detected",
                Content = $"Looks like the scenery files may have changed, would you like to re-scan?",
                PrimaryButtonText = "Yes",
                SecondaryButtonText = "No",
                DefaultButton = ModernWpf.Controls.ContentDialogButton.Primary,
                Owner = Application.Current.MainWindow
            };

            try
            {
                var result = await dialog.ShowAsync();

                if (result != ContentDialogResult.Primary)
                {
                    // Saving the current checksum on No stops this same scenery state from being
                    // reported as modified again.
                    _airportDatabase.SaveSceneryChecksum(_appStateManager.Settings.SimType);
                    return false;
                }

                // On Yes the rescan is handed off through ResyncScenery, and no airport load
                // happens here.
                _events.GetEvent<ResyncScenery>().Publish(true);

                return true;
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Re-checks the setting and the scenery state itself. If nothing changed or the user
        /// accepts, no airport load happens here.
        /// </summary>
        private async void PromptForSceneryUpdateEvent(bool a)
        {
            if (CheckForSceneryUpdate())
            {
                if (!await UserRequestReloadScenery())
                {
                    _airportDatabase.Load();
                    _appStateManager.AddLog($"Loaded {_airportDatabase.Airports.Count} airports");
                }
            }
        }

        /// <summary>
        /// Returns true only if the user picks Yes; the gate is released even if building or
        /// showing the dialog throws.
        /// </summary>
        private async Task<bool> PromptForResumePirep(Pirep pirep)
        {
            if (messageBox != null && messageBox.IsVisible)
            {
                messageBox.Hide();
            }

            await semaphoreSlim.WaitAsync();

            try
            {
                var content = "A flight from " + pirep.DepartureIcao + " to " + pirep.ArrivalIcao +
                              " was found in progress. Do you want to resume?";

                var dialog = new ModernWpf.Controls.ContentDialog
                {
                    Title = "Resume Flight?",
                    Content = content,
                    PrimaryButtonText = "Yes",
                    SecondaryButtonText = "No",
                    DefaultButton = ModernWpf.Controls.ContentDialogButton.Primary,
                    Owner = Application.Current.MainWindow
                };

                var result = await dialog.ShowAsync();

                return result == ContentDialogResult.Primary;
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Runs after the window first renders. It navigates directly and then publishes, so
        /// ChangeTab subscribers learn the starting tab.
        /// </summary>
        private async void metroWindow_ContentRendered(object sender, EventArgs e)
        {
            ChangeTab(_currentTab);
            _events.GetEvent<ChangeTab>().Publish(_currentTab);

            // Starting on Settings means setup is incomplete or the API load failed, so airports
            // and the PIREP are left alone.
            if (_currentTab == SelectedTab.Settings)
            {
                return;
            }

            // prompt about a scenery change
            if (PromptForSceneryUpdate)
            {
                Log.Info("Prompting for scenery reload");
                if (!await UserRequestReloadScenery())
                {
                    _airportDatabase.Load();
                    _appStateManager.AddLog($"Loaded {_airportDatabase.Airports.Count} airports");
                }
            }
            else
            {
                _airportDatabase.Load();
                _appStateManager.AddLog($"Loaded {_airportDatabase.Airports.Count} airports");
            }

            // A null result means there is no stored flight to resume or clean up.
            var pirep = _pirepService.Load();

            // no pirep record
            if (pirep == null)
            {
                return;
            }

            Log.Info($"Checking PIREP status, id={pirep.Id}, state={pirep.State.Description()}");

            // Only flights neither Cancelled nor Filed are offered for resume; declining publishes
            // a cancel for the stored record.
            if (pirep.State != States.Cancelled && pirep.State != States.Filed)
            {
                Log.Info("PIREP not marked as cancelled, prompting resume");

                var doPrompt = await PromptForResumePirep(pirep);
                if (doPrompt)
                {
                    // App state takes the record before the resume event, so subscribers reading
                    // app state see the resumed flight.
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
                // Finished or cancelled records still go through the cancel event.
                Log.Info("Last PIREP was marked as CANCELLED or FILED");
                _events.GetEvent<ControllerCancelFlight>().Publish(pirep);
            }
        }

        /// <summary>
        /// Keeps the data window in front whenever the main window's visibility changes.
        /// </summary>
        private void metroWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            dataWindow?.Activate();
        }

        private void NavigationViewItem_ActionButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The button's current text is published as the action, so subscribers act on its
            // label.
            _events.GetEvent<BtnTriggerAction>().Publish((string)btnActionLowerGrid.Content);
        }

        private void btnActionLowerGrid_Click(object sender, RoutedEventArgs e)
        {
            // Same action as the navigation item's MouseDown, triggered by the button's Click.
            _events.GetEvent<BtnTriggerAction>().Publish((string)btnActionLowerGrid.Content);
        }
    }
}
