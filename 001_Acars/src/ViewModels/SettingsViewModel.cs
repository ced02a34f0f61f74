/*
 * Backs the settings screen. The airline URL, API key, API version and update flags live in
 * AppConfig, while the simulator choice and install paths live in a Settings model from
 * IAppService. Event-aggregator events drive the work. SaveSettings runs a chain of checks that
 * shows one message box and stops at the first problem; it then fetches the remote config before
 * writing anything. ResyncScenery checks the simulator's files, then rebuilds the airport database
 * on a background task behind a progress dialog. BrowsePath fills one simulator path from a folder
 * picker. Each successful save hands Settings to the shared AppStateManager and reloads data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Acars.ApiClient;
using Acars.AirportDatabase;
using Acars.Events;
using Acars.Models;
using Acars.Services.Interface;
using AcarsLib.Enums.Extensions;
using NLog;
using Prism.Events;

namespace Acars.ViewModels
{
    /// <summary>
    /// Handles the settings UI events
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Drives the LoadingScenery binding. Nothing in this class sets it.
        /// </summary>
        private bool _loadingScenery;

        private readonly IAppService _appService;
        private readonly AppConfig _appConfig;
        private readonly IApiClient _apiClient;
        private readonly AppStateManager _appStateManager;
        private readonly AirportDatabase.AirportDatabase _airportDatabase;
        private readonly IEventAggregator _events;

        public bool LoadingScenery
        {
            get => _loadingScenery;
            set => SetProperty(ref _loadingScenery, value);
        }

        /// <summary>
        /// There are two stores. The getter reads AppConfig, but validation and saving read this
        /// backing field, which the setter fills. Assigning through the property keeps the two in
        /// step.
        /// </summary>
        private string _airlineUrl;
        public string AirlineUrl
        {
            get => _appConfig.AirlineUrl;
            set
            {
                _appConfig.AirlineUrl = value;
                SetProperty(ref _airlineUrl, value);
            }
        }

        private string _apiKey;
        public string ApiKey
        {
            get => _appConfig.ApiKey;
            set
            {
                _appConfig.ApiKey = value;
                SetProperty(ref _apiKey, value);
            }
        }

        private AcarsLib.Enums.ApiVersion _apiVersion;

        /// <summary>
        /// Holds only "v7", so the version picker offers a single choice.
        /// </summary>
        public Dictionary<string, AcarsLib.Enums.ApiVersion> ApiVersions { get; } =
            new Dictionary<string, AcarsLib.Enums.ApiVersion>
            {
                {"v7", AcarsLib.Enums.ApiVersion.V7},
            };

        public AcarsLib.Enums.ApiVersion ApiVersion
        {
            get => _appConfig.ApiVersion;
            set
            {
                _appConfig.ApiVersion = value;
                SetProperty(ref _apiVersion, value);
            }
        }

        private bool _updateCheckBeta;
        private bool _checkSceneryUpdate;
        private Models.Settings _settings;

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

        public Models.Settings Settings
        {
            get => _settings;
            set => SetProperty(ref _settings, value);
        }

        public string Version => Utils.Version.GetVersion();

        /// <summary>
        /// The keys are each enum value's Description() text, which becomes the label in the
        /// simulator picker.
        /// </summary>
        public Dictionary<string, AcarsLib.Enums.SimType> Simulators { get; } = new Dictionary<string, AcarsLib.Enums.SimType>
        {
            {AcarsLib.Enums.SimType.Prepar3D.Description(), AcarsLib.Enums.SimType.Prepar3D},
            {AcarsLib.Enums.SimType.XPlane11.Description(), AcarsLib.Enums.SimType.XPlane11},
            {AcarsLib.Enums.SimType.Msfs.Description(), AcarsLib.Enums.SimType.Msfs},
            {AcarsLib.Enums.SimType.FSX.Description(), AcarsLib.Enums.SimType.FSX},
            {AcarsLib.Enums.SimType.FS9.Description(), AcarsLib.Enums.SimType.FS9},
        };

        public SettingsViewModel(
            AirportDatabase.AirportDatabase airportDatabase,
            AppConfig appConfig,
            IAppService appService, AppStateManager appStateManager,
            IEventAggregator events,
            IApiClient apiClient)
        {
            _airportDatabase = airportDatabase;
            _appStateManager = appStateManager;
            _events = events;
            _apiClient = apiClient;

            _appConfig = appConfig;
            _appService = appService;

            // These assignments go through the setters, which copy the stored config into the
            // backing fields. Without them, ValidateSaveSettings would see null URL and key fields
            // until the user edits them.
            AirlineUrl = _appConfig.AirlineUrl;
            ApiKey = _appConfig.ApiKey;
            ApiVersion = _appConfig.ApiVersion;

            RegisterListeners();
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private void RegisterListeners()
        {
            // Settings are loaded here, before any subscription, so handlers never see a null
            // Settings from this path.
            Settings = _appService.LoadSettings();

            // The event payload is ignored. Every save request runs the full validation.
            _events.GetEvent<SaveSettings>().Subscribe(b =>
            {
                ValidateSaveSettings(true);
            });

            // Another part of the app changed the shared state, so the screen switches to that
            // Settings object.
            _events.GetEvent<AppStateManagerChanged>().Subscribe(b =>
            {
                Settings = _appStateManager.Settings;
            });

            _events.GetEvent<ResyncScenery>().Subscribe(SyncScenery);

            _events.GetEvent<BrowsePath>().Subscribe(BrowseFolderPath);
        }

        /// <summary>
        /// Open a folder to select an installation path
        /// </summary>
        /// <param name="simType"></param>
        private void BrowseFolderPath(AcarsLib.Enums.SimType simType)
        {
            // The event may be raised off the UI thread. Invoke runs the folder dialog
            // synchronously on the dispatcher thread, which WinForms dialogs require.
            Application.Current.Dispatcher?.Invoke(() =>
            {
                var dialog = new System.Windows.Forms.FolderBrowserDialog();
                // A cancelled dialog leaves every path unchanged.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                var path = dialog.SelectedPath;
                switch (simType)
                {
                    case AcarsLib.Enums.SimType.Prepar3D:
                        Settings.Prepar3dPath = path;
                        break;
                    case AcarsLib.Enums.SimType.XPlane11:
                        Settings.XPlanePath = path;
                        break;
                    case AcarsLib.Enums.SimType.Msfs:
                        Settings.FlightSimulatorPath = path;
                        break;
                    case AcarsLib.Enums.SimType.FSX:
                        Settings.FsxPath = path;
                        break;
                    case AcarsLib.Enums.SimType.FS9:
                        Settings.Fs9Path = path;
                        break;
                    // Unknown, or any value without a path field, throws inside the dispatcher
                    // call.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(simType), simType, null);
                }
            });
        }
        /// <summary>
        /// Checks run in order: URL present, URL parses, API key present, simulator chosen, API
        /// client built, remote config fetched, simulator path valid. The first failure shows a
        /// message box and returns without saving. Only a full pass reaches SaveSettings.
        /// </summary>
        private async void ValidateSaveSettings(bool promptToSave)
        {
            // It checks the backing field, not AppConfig. IsNullOrWhiteSpace already covers null
            // and empty.
            if (string.IsNullOrWhiteSpace(_airlineUrl) || string.IsNullOrEmpty(_airlineUrl))
            {
                _appStateManager.MessageBox("URL Missing", "The URL to phpVMS is missing");
                return;
            }

            try
            {
                // The trimmed URL is written back, so the API client and SaveSettings both use the
                // trimmed form. The Uri constructor throws on a string it cannot parse as an
                // absolute URI, such as a bare host name without a scheme, and the catch turns
                // that into the "not valid" message.
                _airlineUrl = _airlineUrl.Trim();
                // This throws an exception if bad
                var _ = new Uri(_airlineUrl);
            }
            catch (Exception)
            {
                _appStateManager.MessageBox("URL is not valid", "The given URL is not valid");
                return;
            }

            // Trimming happens before the blank check, so a key of only spaces counts as missing.
            _apiKey = _apiKey.Trim();
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                _appStateManager.MessageBox("API Key Missing", "Your API key is missing");
                return;
            }

            // Uses _settings, the same object as the Settings property, so the choice made in the
            // picker is what gets checked.
            if (_settings.SimType == AcarsLib.Enums.SimType.Unknown)
            {
                _appStateManager.MessageBox("Simulator Type", "You must select a simulator type");
                return;
            }

            try
            {
                // The client is rebuilt with the current URL and version before the config
                // request, so the request goes to the URL just entered.
                _apiClient.CreateClient(_airlineUrl, _apiVersion);
            }
            catch (NotSupportedException e)
            {
                Logger.Error($"Error with url={_airlineUrl}, err={e.Message}");
                _appStateManager.MessageBox("Error", $"Invalid URL");
                return;
            }

            RemoteConfig config;
            try
            {
                // An exception means the server could not be reached or refused the request. A
                // null result is handled separately below as a reachable server without the
                // expected plugin.
                config = await _apiClient.Config();
            }
            catch (Exception e)
            {
                Logger.Error($"Error with getting API info, err={e.Message}");
                _appStateManager.MessageBox("Error", $"Error reading the config, check the URL and your API key");
                return;
            }

            if (config == null)
            {
                _appStateManager.MessageBox("Error contacting phpVMS", "Make sure the URL and API key are correct and the VMSACARS plugin is installed");
                return;
            }

            // The switch only records the first problem it finds for the chosen simulator, so a
            // single message box is shown after it.
            bool error = false;
            string errorTitle = "";
            string errorTextTitle = "";

            switch (Settings.SimType)
            {
                case AcarsLib.Enums.SimType.Prepar3D:
                    if (string.IsNullOrWhiteSpace(Settings.Prepar3dPath))
                    {
                        error = true;
                        errorTitle = "Prepar3d path missing";
                        errorTextTitle = "The path to Prepar3d is missing";
                    }
                    else
                    {
                        // The folder and file name are joined with "/". A path such as C:\Sims\P3D
                        // becomes C:\Sims\P3D/Runways.xml, which File.Exists accepts on Windows.
                        // The file has to exist before a save is allowed.
                        var runwaysFile = Settings.Prepar3dPath + "/Runways.xml";
                        Logger.Info("Saving P3D path, validating " + runwaysFile);
                        if (!File.Exists(runwaysFile))
                        {
                            error = true;
                            errorTitle = "Prepar3d Path Error";
                            errorTextTitle = "No Runways.xml file found - run MakeRwys first";
                        }
                    }

                    break;
                case AcarsLib.Enums.SimType.FSX:
                    if (string.IsNullOrWhiteSpace(Settings.FsxPath))
                    {
                        error = true;
                        errorTitle = "FSX path missing";
                        errorTextTitle = "The path to FSX is missing";
                    }
                    else
                    {
                        var runwaysFile = Settings.FsxPath + "/Runways.xml";
                        Logger.Info("Saving FSX path, validating " + runwaysFile);
                        if (!File.Exists(runwaysFile))
                        {
                            error = true;
                            errorTitle = "FSX Path Error";
                            errorTextTitle = "No Runways.xml file found - run MakeRwys first";
                        }
                    }

                    break;
                case AcarsLib.Enums.SimType.FS9:
                    if (string.IsNullOrWhiteSpace(Settings.Fs9Path))
                    {
                        error = true;
                        errorTitle = "FS9 path missing";
                        errorTextTitle = "The path to FS9 is missing";
                    }
                    else
                    {
                        var runwaysFile = Settings.Fs9Path + "/Runways.xml";
                        Logger.Info("Saving FS9 path, validating " + runwaysFile);
                        if (!File.Exists(runwaysFile))
                        {
                            error = true;
                            errorTitle = "FS9 Path Error";
                            errorTextTitle = "No Runways.xml file found - run MakeRwys first";
                        }
                    }

                    break;
                case AcarsLib.Enums.SimType.XPlane11:
                    if (string.IsNullOrEmpty(Settings.XPlanePath) || string.IsNullOrWhiteSpace(Settings.XPlanePath))
                    {
                        error = true;
                        errorTitle = "X-Plane missing";
                        errorTextTitle = "The path to X-Plane is missing";
                    }
                    else
                    {
                        // X-Plane is checked for its Custom Scenery folder instead of a
                        // Runways.xml file.
                        var path = Settings.XPlanePath + "/Custom Scenery/";
                        Logger.Info("Saving X-Plane path, validating " + path);
                        if (!Directory.Exists(path))
                        {
                            error = true;
                            errorTitle = "X-Plane Path Error";
                            errorTextTitle = "Custom Scenery directory not found, correct the X-Plane path";
                        }
                    }

                    break;
                case AcarsLib.Enums.SimType.Msfs:
                    // MSFS has no path check. FlightSimulatorPath is overwritten with a fixed
                    // string before saving.
                    Settings.FlightSimulatorPath = "some path";
                    break;
            }

            // Only the recorded error is shown, and the method returns before anything is saved.
            if (error)
            {
                _appStateManager.MessageBox(errorTitle, errorTextTitle);
                return;
            }

            // Reached only after every check has passed, so AppConfig and Settings are written
            // together.
            SaveSettings();

            // Check if scenery database has been created at any point
            if (!_airportDatabase.IsScenerySaved(Settings.SimType))
            {
                // If the chosen simulator has no scenery database yet, a prompt event is sent
                // instead of starting the scan here.
                _events.GetEvent<PromptForSceneryUpdate>().Publish(true);
            }
        }

        /// <summary>
        /// Copies the backing fields into AppConfig, saves config and Settings, shares Settings
        /// with AppStateManager, then reloads data. It is called by ValidateSaveSettings and by
        /// SyncScenery.
        /// </summary>
        private void SaveSettings()
        {
            _appConfig.AirlineUrl = _airlineUrl.Trim();
            _appConfig.ApiKey = _apiKey.Trim();
            _appConfig.ApiVersion = _apiVersion;
            // These two getters read AppConfig itself, so these lines store back the values
            // already there.
            _appConfig.UpdateCheckBeta = UpdateCheckBeta;
            _appConfig.CheckSceneryUpdate = CheckSceneryUpdate;
            Logger.Info("URL: " + _appConfig.AirlineUrl);
            Logger.Info($"Beta: {_appConfig.UpdateCheckBeta}");
            Logger.Info($"Check Scenery: {_appConfig.CheckSceneryUpdate}");
            _appConfig.Save();
            _appService.SaveSettings(Settings);
            // From here on AppStateManager holds the same Settings object this screen edits.
            _appStateManager.Settings = Settings;
            try
            {
                // A failed data load does not undo the save. It only switches the UI to the
                // unavailable tab.
                _appService.LoadData();
            }
            catch (Exception e)
            {
                Logger.Error("Error in API client; " + e.Message);
                _events.GetEvent<ChangeTab>().Publish(AcarsLib.Enums.SelectedTab.UnavailableTab);
            }
        }


        /// <summary>
        /// Handles ResyncScenery; the bool payload is unused. It first checks that the chosen
        /// simulator's scenery source files exist. It then saves the settings with a new sync time
        /// and builds the airport database on a background task.
        /// </summary>
        private async void SyncScenery(bool a)
        {
            var type = Settings.SimType;
            switch (type)
            {
                case AcarsLib.Enums.SimType.Prepar3D:
                    var p3dRwys = Settings.Prepar3dPath + "/Runways.xml";
                    Logger.Info($"Attempting to sync P3d, looking for {p3dRwys}");
                    if (File.Exists(p3dRwys))
                    {
                        // Break means the file is present and the sync goes ahead. Falling through
                        // to the message box and return abandons it.
                        break;
                    }

                    _appStateManager.MessageBox("Scenery Sync Error", @"Please run MakeRwys before resyncing the scenery");
                    return;
                case AcarsLib.Enums.SimType.FSX:
                    var fsxRwys = Settings.FsxPath + "/Runways.xml";
                    Logger.Info($"Attempting to sync FSX, looking for {fsxRwys}");
                    if (File.Exists(fsxRwys))
                    {
                        break;
                    }

                    _appStateManager.MessageBox("Scenery Sync Error", @"Please run MakeRwys before resyncing the scenery");
                    return;
                case AcarsLib.Enums.SimType.FS9:
                    var fs9Rwys = Settings.Fs9Path + "/Runways.xml";
                    Logger.Info($"Attempting to sync FSX, looking for {fs9Rwys}");
                    if (File.Exists(fs9Rwys))
                    {
                        break;
                    }

                    _appStateManager.MessageBox("Scenery Sync Error", @"Please run MakeRwys before resyncing the scenery");
                    return;
                case AcarsLib.Enums.SimType.XPlane11:
                    var customScenery = Settings.XPlanePath + @"/Custom Scenery/";
                    Logger.Info($"Attempting to sync xplane, looking for {customScenery}");
                    if (!Directory.Exists(customScenery))
                    {
                        _appStateManager.MessageBox("Scenery Sync Error", "Could not find the X-Plane 'Custom Scenery' folder");
                        return;
                    }

                    // The folder alone is not enough: scenery_packs.ini inside it must also exist.
                    if (!File.Exists(customScenery + @"/scenery_packs.ini"))
                    {
                        _appStateManager.MessageBox("Scenery Sync Error", "Could not find the scenery_packs.ini file");
                        return;
                    }

                    break;
                case AcarsLib.Enums.SimType.Msfs:
                    // MSFS has no pre-check here. Missing MSFS files surface in the
                    // FileNotFoundException handler below.
                    break;
                case AcarsLib.Enums.SimType.Unknown:
                default:
                    _appStateManager.MessageBox("Invalid Sim Selected", "Select a valid simulator");
                    return;
            }

            // The progress dialog opens before the save and the scan. Each handled exit inside the
            // task and the normal end close it again.
            _events.GetEvent<ProgressShow>().Publish(new ProgressProperty
            {
                Open = true,
                Title = "Syncing scenery",
                Message = "Please wait"
            });
            // The "o" format is a round-trip ISO 8601 string with the local offset. It is set
            // before the scan, so it records the attempt even if generation fails.
            Settings.LastSyncTime = DateTime.Now.ToString("o");
            SaveSettings();
            // Task.Run keeps the database build off the UI thread. The await lets this async void
            // handler return to the dispatcher while the scan runs.
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    _airportDatabase.CreateAndGenerateDatabase(Settings.SimType);
                }
                catch (FileNotFoundException e)
                {
                    _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false });
                    if (Settings.SimType == AcarsLib.Enums.SimType.Msfs)
                    {
                        _appStateManager.ErrorMessage(e.Message);
                        Logger.Error("Could not find MSFS Path: " + e.Message);
                    }
                    else
                    {
                        _appStateManager.ErrorMessage("File not found: " + e.Message);
                    }

                    return;
                }
                catch (IOException)
                {
                    _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false });
                    _appStateManager.MessageBox("Scenery Sync Error", "Please close the simulator before scanning the scenery");
                    return;
                }
                catch (AcarsLib.Errors.SceneryFileMissing e)
                {
                    _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false });
                    _appStateManager.MessageBox("Scenery Sync Error", e.Message);
                    return;
                }

                // The airport data is reloaded only when the database was last set to a different
                // simulator. Otherwise the SimType and loaded data are kept as they are.
                if (_airportDatabase.SimType != Settings.SimType)
                {
                    _airportDatabase.SimType = Settings.SimType;
                    _airportDatabase.Load();
                }

                _events.GetEvent<ProgressShow>().Publish(new ProgressProperty { Open = false });
            });
        }
    }
}
