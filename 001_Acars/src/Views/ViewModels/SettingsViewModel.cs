/*
 * Backs the settings screen. Its connection properties mirror AppConfig, and its simulator options
 * live in a shared Settings model. It reacts to events published elsewhere to browse for folders,
 * save, and resync scenery. A save request runs ValidateSaveSettings, which checks the URL, API
 * key and simulator, builds the API client, fetches the remote config and checks the simulator
 * folder. Only then does SaveSettings persist both stores and hand Settings to the app state. A
 * resync checks the simulator's prerequisite files, saves with a new sync time, and rebuilds the
 * airport database on a worker thread while progress events open and close a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using Acars.ApiClient;
using Acars.AirportDatabase;
using Acars.Events;
using Acars.Models;
using Acars.Services.Interface;
using Acars.Utils;
using Acars.Views.Components;
using NLog;
using Prism.Commands;
using Prism.Events;
using Microsoft.FlightSimulator.SimConnect;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace Acars.Views.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IAppService _appService;
        private readonly AppConfig _appConfig;
        private readonly IApiClient _apiClient;
        private readonly AppStateManager _appStateManager;
        private readonly AirportDatabase.AirportDatabase _airportDatabase;
        private readonly IEventAggregator _events;

        private bool _loadingScenery;

        /// <summary>
        /// Working copy of the URL that validation reads and trims. The AirlineUrl setter and the
        /// constructor keep it in step with AppConfig.
        /// </summary>
        private string _airlineUrl;

        /// <summary>
        /// Working copy of the API key, trimmed during validation and again when saved.
        /// </summary>
        private string _apiKey;

        private bool _updateCheckBeta;
        private bool _checkSceneryUpdate;

        public DelegateCommand CopyXPlanePluginCommand { get; set; }


        public bool LoadingScenery { get => _loadingScenery; set => SetProperty(ref _loadingScenery, value); }

        /// <summary>
        /// The getter reads AppConfig, so bindings show the stored value. The setter writes
        /// AppConfig at once, before any validation, and then the backing field. Changing the
        /// backing field is what raises the change notification.
        /// </summary>
        public string AirlineUrl
        {
            get => _appConfig.AirlineUrl;
            set
            {
                _appConfig.AirlineUrl = value;
                SetProperty(ref _airlineUrl, value);
            }
        }

        public string ApiKey
        {
            get => _appConfig.ApiKey;
            set
            {
                _appConfig.ApiKey = value;
                SetProperty(ref _apiKey, value);
            }
        }

        /// <summary>
        /// Fixed API version passed to CreateClient; the ApiVersions map offers only this entry.
        /// </summary>
        public ApiVersion ApiVersion => ApiVersion.v7;

        public bool UpdateCheckBeta
        {
            get => _appConfig.UpdateCheckBeta;
            set
            {
                _appConfig.UpdateCheckBeta = value;
                SetProperty(ref _updateCheckBeta, value);
            }
        }

        public bool CheckSceneryUpdate
        {
            get => _appConfig.CheckSceneryUpdate;
            set
            {
                _appConfig.CheckSceneryUpdate = value;
                SetProperty(ref _checkSceneryUpdate, value);
            }
        }

        public Dictionary<string, ApiVersion> ApiVersions { get; } = new()
        {
            { "v7", ApiVersion.v7 },
        };

        /// <summary>
        /// Maps display text to enum values for the simulator picker. Keys come from each value's
        /// Description(), so two values with the same text would make the initializer throw
        /// ArgumentException when the view model is built.
        /// </summary>
        public Dictionary<string, SimType> Simulators { get; } =new()
        {
            { SimType.Msfs.Description(), SimType.Msfs },
            { SimType.FSX.Description(), SimType.FSX },
            { SimType.FS9.Description(), SimType.FS9 },
            { SimType.P3D.Description(), SimType.P3D },
            { SimType.XPlane.Description(), SimType.XPlane },
        };

        public Dictionary<string, UserTheme> UserThemes { get; } = new()
        {
            { UserTheme.Default.Description(), UserTheme.Default },
            { UserTheme.Light.Description(), UserTheme.Light },
            { UserTheme.Dark.Description(), UserTheme.Dark },
        };

        public Dictionary<string, MsFsScanMode> MsFsScanModes { get; } = new()
        {
            { MsFsScanMode.Native.Description(), MsFsScanMode.Native },
            { MsFsScanMode.MakeRwys.Description(), MsFsScanMode.MakeRwys },
        };

        /// <summary>
        /// The simulator paths, type and theme being edited. RegisterListeners and
        /// AppStateManagerChanged both replace the whole object, so bindings should go through
        /// Settings rather than hold the old instance.
        /// </summary>
        private Models.Settings _settings;

        public Models.Settings Settings
        {
            get => _settings;
            set => SetProperty(ref _settings, value);
        }

        public string Version => Utils.Version.GetVersion();

        public SettingsViewModel(AirportDatabase.AirportDatabase airportDatabase, AppConfig appConfig, IAppService appService, AppStateManager appStateManager, IEventAggregator events, IApiClient apiClient)
        {
            _airportDatabase = airportDatabase;
            _appStateManager = appStateManager;
            _events = events;
            _apiClient = apiClient;
            _appConfig = appConfig;
            _appService = appService;

            // Routing the stored values through the setters fills _airlineUrl and _apiKey, which
            // ValidateSaveSettings and SaveSettings read. This must come after _appConfig is
            // assigned, because both getters and setters use it.
            AirlineUrl = _appConfig.AirlineUrl;
            ApiKey = _appConfig.ApiKey;

            CopyXPlanePluginCommand = new DelegateCommand(CopyXPlanePlugin);

            RegisterListeners();
        }

        /// <summary>
        /// Register event listeners
        /// </summary>
        private void RegisterListeners()
        {
            // Settings is loaded before any subscription exists, because every handler below
            // dereferences it.
            Settings = _appService.LoadSettings();
            // Runs on the UI thread because validation shows message boxes, may open nothing but a
            // save, and can publish a theme change.
            _events.GetEvent<SaveSettings>().Subscribe(async _ => await ValidateSaveSettings(true), ThreadOption.UIThread);
            // After the app state changes, this view edits the app state's own Settings object
            // rather than a copy, so later edits go straight to that shared instance.
            _events.GetEvent<AppStateManagerChanged>().Subscribe(_ => Settings = _appStateManager.Settings);
            _events.GetEvent<BrowsePath>().Subscribe(BrowseFolderPath, ThreadOption.UIThread);
            _events.GetEvent<ResyncScenery>().Subscribe( async (b) => await SyncScenery(b), ThreadOption.UIThread);
        }

        /// <summary>
        /// Stores the chosen folder in the path field of the simulator named by the event, which
        /// need not be the selected simulator. Cancelling the dialog changes nothing. None and
        /// unknown values throw only after a folder has been picked.
        /// </summary>
        private void BrowseFolderPath(SimType simType)
        {
            FolderBrowserDialog fb = new FolderBrowserDialog();
            if (fb.ShowDialog() != DialogResult.OK) return;
            var path = fb.SelectedPath;
            switch (simType)
            {
                case SimType.P3D:
                    Settings.Prepar3dPath = path;
                    break;
                case SimType.XPlane:
                    Settings.XPlanePath = path;
                    break;
                case SimType.Msfs:
                    Settings.FlightSimulatorPath = path;
                    break;
                case SimType.FSX:
                    Settings.FsxPath = path;
                    break;
                case SimType.FS9:
                    Settings.Fs9Path = path;
                    break;
                case SimType.None:
                    throw new ArgumentOutOfRangeException(nameof(simType), "No simulator selected");
                default:
                    throw new ArgumentOutOfRangeException(nameof(simType), simType, null);
            }
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure with a message box: URL,
        /// API key, simulator, client creation, remote config, then simulator folder. Nothing is
        /// saved unless every check passes.
        /// </summary>
        private async Task ValidateSaveSettings(bool promptToSave)
        {
            // Covers null, empty and whitespace-only URLs.
            if (string.IsNullOrWhiteSpace(_airlineUrl) || string.IsNullOrEmpty(_airlineUrl))
            {
                _appStateManager.MessageBox("URL Missing", "The URL to phpVMS is missing");
                return;
            }

            try
            {
                // The trimmed URL is written back to the field, so later steps and SaveSettings
                // use it. The Uri constructor throws for text that is not an absolute URI, such as
                // "myairline" with no scheme, and the catch below handles that.
                _airlineUrl = _airlineUrl.Trim();
                var _ = new Uri(_airlineUrl);
            }
            catch (Exception)
            {
                _appStateManager.MessageBox("URL is not valid", "The given URL is not valid");
                return;
            }

            _apiKey = _apiKey.Trim();

            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                _appStateManager.MessageBox("API Key Missing", "Your API key is missing");
                return;
            }

            if (_settings.SimType == SimType.None)
            {
                _appStateManager.MessageBox("Simulator Type", "You must select a simulator type");
                return;
            }

            try
            {
                // Only NotSupportedException is handled here; any other exception from
                // CreateClient leaves this method.
                _apiClient.CreateClient(_airlineUrl, ApiVersion);
            }
            catch (NotSupportedException nse)
            {
                Log.Error($"Error with url={_airlineUrl}, err={nse.Message}");
                _appStateManager.MessageBox("Error", "Invalid URL");
                return;
            }

            RemoteConfig config;
            try
            {
                // Any exception from the request ends validation with a generic message, and the
                // detail goes only to the log.
                config = await _apiClient.Config();
            }
            catch (Exception e)
            {
                Log.Error($"Error calling API, url={_airlineUrl}; err={e.Message}");
                _appStateManager.MessageBox("Error", "Error reading the config, check the URL and your API key");
                return;
            }


            if (config == null)
            {
                _appStateManager.MessageBox("Error contacting phpVMS", "Make sure the URL and API key are correct and the VMSACARS plugin is installed");
                return;
            }

            bool invalid;
            string errTitle;
            string errMessage;
            // Set to true when a check fails; true means show errTitle and errMessage and abort.
            invalid = false;
            errTitle = "";
            errMessage = "";

            // Each simulator branch records at most one error and then breaks; the message is
            // shown after the switch. None was already rejected above.
            switch (Settings.SimType)
            {
                case SimType.P3D:
                    if (string.IsNullOrWhiteSpace(Settings.Prepar3dPath))
                    {
                        invalid = true;
                        errTitle = "Prepar3d path missing";
                        errMessage = "The path to Prepar3d is missing";
                        break;
                    }

                    // P3D, FSX and FS9 each need a Runways.xml in the simulator folder. For
                    // example, a path of C:\P3D is checked as C:\P3D/Runways.xml, which Windows
                    // file APIs accept.
                    var checkPath = Settings.Prepar3dPath + "/Runways.xml";
                    
                    Log.Info($"Saving P3D path, validating {checkPath}");

                    if (!File.Exists(checkPath))
                    {
                        invalid = true;
                        errTitle = "Prepar3d Path Error";
                        errMessage = "No Runways.xml file found - run MakeRwys first";
                    }

                    break;
                case SimType.FSX:
                    if (string.IsNullOrWhiteSpace(Settings.FsxPath))
                    {
                        invalid = true;
                        errTitle = "FSX path missing";
                        errMessage = "The path to FSX is missing";
                        break;
                    }

                    var fsxCheckPath = Settings.FsxPath + "/Runways.xml";

                    Log.Info($"Saving FSX path, validating {fsxCheckPath}");

                    if (!File.Exists(fsxCheckPath))
                    {
                        invalid = true;
                        errTitle = "FSX Path Error";
                        errMessage = "No Runways.xml file found - run MakeRwys first";
                    }

                    break;
                case SimType.FS9:
                    if (string.IsNullOrWhiteSpace(Settings.Fs9Path))
                    {
                        invalid = true;
                        errTitle = "FS9 path missing";
                        errMessage = "The path to FS9 is missing";
                        break;
                    }

                    var fs9CheckPath = Settings.Fs9Path + "/Runways.xml";

                    Log.Info($"Saving FS9 path, validating {fs9CheckPath}");

                    if (!File.Exists(fs9CheckPath))
                    {
                        invalid = true;
                        errTitle = "FS9 Path Error";
                        errMessage = "No Runways.xml file found - run MakeRwys first";
                    }

                    break;
                case SimType.XPlane:
                    if (string.IsNullOrEmpty(Settings.XPlanePath) || string.IsNullOrWhiteSpace(Settings.XPlanePath))
                    {
                        invalid = true;
                        errTitle = "X-Plane missing";
                        errMessage = "The path to X-Plane is missing";
                        break;
                    }

                    // X-Plane is only checked for its Custom Scenery folder here. SyncScenery
                    // additionally requires scenery_packs.ini.
                    var checkString = Settings.XPlanePath + "/Custom Scenery/";

                    Log.Info($"Saving X-Plane path, validating {checkString}");

                    if (!Directory.Exists(checkString))
                    {
                        invalid = true;
                        errTitle = "X-Plane Path Error";
                        errMessage = "Custom Scenery directory not found, correct the X-Plane path";
                    }

                    break;
                case SimType.Msfs:
                    // MSFS needs no folder; a placeholder keeps an empty one from reading as unset.
                    if (string.IsNullOrWhiteSpace(Settings.FlightSimulatorPath))
                        Settings.FlightSimulatorPath = "some path";
                    break;
                default:
                    // Simulator values not listed here throw instead of being saved.
                    throw new ArgumentOutOfRangeException();
                case SimType.None:
                    break;
            }

            if (invalid)
            {
                _appStateManager.MessageBox(errTitle, errMessage);
                return;
            }

            // Reached only when every check has passed.
            SaveSettings();

            // If scenery is not synced, prompt to sync
            if (!_airportDatabase.IsScenerySaved(Settings.SimType))
                _events.GetEvent<PromptForSceneryUpdate>().Publish(true);
        }

        /// <summary>
        /// Copies the bundled AcarsConnect folder under the app root into X-Plane's
        /// Resources/plugins/AcarsConnect. Each missing precondition stops it with a message. Copy
        /// errors are logged and shown with their text instead of being thrown.
        /// </summary>
        private void CopyXPlanePlugin()
        {
            if (string.IsNullOrEmpty(Settings.XPlanePath))
            {
                _appStateManager.MessageBox("X-Plane Path Error", "X-Plane path is not set");
                return;
            }

            // path to xplane plugin source
            AbsolutePath source = Files.RootPath / "X-Plane" / "AcarsConnect";

            if (!Directory.Exists(source))
            {
                _appStateManager.MessageBox("X-Plane Path Error", "Could not find the X-Plane/AcarsConnect directory locally");
                return;
            }

            // Resources/plugins must already exist under the X-Plane folder; it is not created
            // here.
            var destination = $"{Settings.XPlanePath}/Resources/plugins";

            Log.Info("Copying plugin " + destination);
            
            if (!Directory.Exists(destination))
            {
                _appStateManager.MessageBox("X-Plane Path Error", "Could not find Resources/plugins, correct the X-Plane path");
                return;
            }

            try
            {
                Files.CopyDirectory(source, System.IO.Path.Combine(destination, "AcarsConnect"), true);
            }
            catch (Exception e)
            {
                Log.Error("Error copying X-Plane plugin: " + e.Message);

                _appStateManager.MessageBox("Plugin Copy Error", "Error copying plugin, please do it manually (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Persists both stores: the connection options go to AppConfig and Settings goes through
        /// the app service. It then makes Settings the app state's settings and reloads data.
        /// Callers must have filled _airlineUrl and _apiKey, since both are trimmed here.
        /// </summary>
        private void SaveSettings()
        {
            _appConfig.AirlineUrl = _airlineUrl.Trim();
            _appConfig.ApiKey = _apiKey.Trim();
            _appConfig.UpdateCheckBeta = UpdateCheckBeta;
            _appConfig.CheckSceneryUpdate = CheckSceneryUpdate;

            // Only the URL and the two flags are logged, never the API key.
            Log.Info("URL: " + _appConfig.AirlineUrl);
            Log.Info($"Beta: {_appConfig.UpdateCheckBeta}");
            Log.Info($"Check Scenery: {_appConfig.CheckSceneryUpdate}");

            // AppConfig is written before the Settings save, so an exception in the later steps
            // still leaves the connection options stored.
            _appConfig.Save();

            // Compared with the theme in use: after the first save the app state's settings are
            // Settings itself, so their theme always matches.
            var doChangeTheme = ThemeManagerProxy.Current.Theme != Settings.UserTheme;

            _appService.SaveSettings(Settings);

            // From here on, the app state and this view model hold one and the same Settings
            // object.
            _appStateManager.Settings = Settings;

            _appStateManager.InAppNotifier.Info("Settings saved");

            // Published after the app state already holds the new settings.
            if (doChangeTheme)
                _events.GetEvent<ChangeApplicationTheme>().Publish(_appStateManager.Settings.UserTheme);

            try
            {
                // A failure here is logged and sends the user to the Settings tab instead of
                // propagating. The settings saved above stay saved.
                _appService.LoadData();
            }
            catch (Exception e)
            {
                Log.Error("Error in API client; " + e.Message);
                _events.GetEvent<ChangeTab>().Publish(SelectedTab.Settings);
            }
        }

        /// <summary>
        /// Checks that the selected simulator's scenery sources exist, then records the sync time,
        /// saves, and rebuilds the airport database off the UI thread. Once the progress dialog is
        /// open, every handled exit publishes Open = false to close it.
        /// </summary>
        private async Task SyncScenery(bool a)
        {
            switch (Settings.SimType)
            {
                // None and unknown simulators get a message here, not an exception as in
                // validation.
                case SimType.None:
                    _appStateManager.MessageBox("Scenery Sync Error", "Simulator not selected");
                    return;
                case SimType.P3D:

                    var pathP3D = Settings.Prepar3dPath + @"/Runways.xml";

                    Log.Info($"Attempting to sync P3d, looking for {pathP3D}");

                    if (!File.Exists(pathP3D))
                    {
                        _appStateManager.MessageBox("Scenery Sync Error", "Please run MakeRwys before resyncing the scenery");
                        return;
                    }

                    break;
                case SimType.FSX:
                    var path = Settings.FsxPath + @"/Runways.xml";

                    Log.Info($"Attempting to sync FSX, looking for {path}");

                    if (!File.Exists(path))
                    {
                        _appStateManager.MessageBox("Scenery Sync Error", "Please run MakeRwys before resyncing the scenery");
                        return;
                    }

                    break;
                case SimType.FS9:
                    var fs9Path = Settings.Fs9Path + @"/Runways.xml";

                    Log.Info($"Attempting to sync FSX, looking for {fs9Path}");

                    if (!File.Exists(fs9Path))
                    {
                        _appStateManager.MessageBox("Scenery Sync Error", "Please run MakeRwys before resyncing the scenery");
                        return;
                    }

                    break;
                case SimType.XPlane:
                    var scenePath = Settings.XPlanePath + "/Custom Scenery/";

                    Log.Info($"Attempting to sync xplane, looking for {scenePath}");

                    if (!Directory.Exists(scenePath))
                    {
                        _appStateManager.MessageBox("Scenery Sync Error", "Could not find the X-Plane 'Custom Scenery' folder");
                        return;
                    }

                    // X-Plane also needs scenery_packs.ini inside Custom Scenery before a sync can
                    // start.
                    if (!File.Exists(scenePath + "/scenery_packs.ini"))
                    {
                        _appStateManager.MessageBox("Scenery Sync Error", "Could not find the scenery_packs.ini file");
                        return;
                    }

                    break;
                // MSFS has no file prerequisite here; its problems surface from the database build
                // instead.
                case SimType.Msfs:
                    break;
                default:
                    _appStateManager.MessageBox("Invalid Sim Selected", "Select a valid simulator");
                    return;
            }

            _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = true, Title = "Syncing scenery", Message = "Please wait" });
            // Stored as round-trip "o" text in local time with its UTC offset. It is saved before
            // the build, so the time is recorded even if the build then fails. SaveSettings also
            // reloads data at this point.
            Settings.LastSyncTime = DateTime.Now.ToString("o");
            SaveSettings();

            // The build runs on a thread-pool thread so the UI stays responsive. Exceptions from
            // the build itself are caught inside, so they do not fault the awaited task.
            await Task.Run(() =>
            {
                try
                {
                    _airportDatabase.CreateAndGenerateDatabase(Settings.SimType);
                }
                catch (FileNotFoundException e)
                {
                    _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false});
                    Log.Error("FileNotFoundException: " + e.Message);

                    if (Settings.SimType == SimType.Msfs)
                    {
                        _appStateManager.ErrorMessage(e.Message);
                    }
                    else
                    {
                        _appStateManager.ErrorMessage("File not found: " + e.Message);
                    }
                    return;
                }
                catch (IOException e)
                {
                    _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false });
                    Log.Error("IOException: " + e.Message);
                    _appStateManager.MessageBox("Scenery Sync Error", "Please close the simulator before scanning the scenery");
                    return;
                }
                catch (UnauthorizedAccessException e)
                {
                    _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false });
                    Log.Error("UnauthorizedAccessException: " + e.Message);
                    _appStateManager.MessageBox("Scenery Sync Error", "There was an error trying to access the path, permissions denied. Run as admin or check the folder security");
                    return;
                }
                catch (AcarsLib.Errors.SceneryFileMissing e)
                {
                    _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false });
                    Log.Error("SceneryFileMissing: " + e.Message);
                    _appStateManager.MessageBox("Scenery Sync Error", e.Message);
                    return;
                }
                catch (Exception e)
                {
                    _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false });
                    Log.Error("Scenery sync failed: " + e.Message);
                    _appStateManager.MessageBox("Scenery Sync Error", e.Message);
                    return;
                }

                // Switch the loaded database over when the simulator changed
                if (_airportDatabase.SimType != Settings.SimType)
                {
                    _airportDatabase.SimType = Settings.SimType;
                    _airportDatabase.Load();
                }

                // Closed only after any reload, so the dialog stays up until the new database is
                // loaded.
                _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false });
            });
        }
    }
}
