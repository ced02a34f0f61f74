/*
 * Startup and data loading for the app. Settings and the remote config are kept in a local LiteDB
 * file. The API config, license check, pilot and airlines are fetched, and the results are
 * announced through Prism events. Construction subscribes to the LoadDataAndSettings and
 * SettingsSaved events, so loading can be started by publishing an event as well as by calling
 * LoadData directly. LoadData needs settings first, then the API client, then three fetches run at
 * once. A static lock serialises every read and write of the settings database made by any
 * instance.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Acars.ApiClient;
using Acars.ConfigMap;
using Acars.Database;
using Acars.Events;
using Acars.Models;
using Acars.Rules;
using Acars.Services.Interface;
using Acars.Utils;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.Errors;
using AcarsLib.Licensing;
using AcarsLib.Models;
using AcarsLib.Utils;
using LiteDB;
using NLog;
using Prism.Events;
using Sentry;
using Environment = System.Environment;

namespace Acars.Services
{
    public class AppService: IAppService
    {
        private readonly AppConfig _appConfig;
        private readonly AppStateManager _appStateManager;
        private readonly IApiClient _apiClient;
        private readonly IAirlineService _airlineService;
        private readonly DatabaseInterface _database;
        private readonly IEventAggregator _events;
        /// <summary>
        /// Receives the rule list from the remote config once LoadConfig has validated the license
        /// and persisted the config.
        /// </summary>
        private readonly IRulesCollection _rulesCollection;
        private readonly IUserService _userService;
        private readonly LicenseService _licenseService;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Collection holding the single settings record, always saved under id 1 by SaveSettings.
        /// </summary>
        private const string _tableName = "settings";
        /// <summary>
        /// Static, so it is shared by every AppService instance. It guards the settings and config
        /// collections against concurrent access.
        /// </summary>
        private static readonly Object Lock = new();

        /// <summary>
        /// Becomes true only after the config, user and airline loads all finish without a
        /// LoadingError. It is reset to false when one is raised.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Message of the last LoadingError caught in LoadData.
        /// CompleteApplicationConfigurationAfterLoad shows it when IsLoaded is false.
        /// </summary>
        private string _loadingError;

        public bool IsLoaded { get => _isLoaded;  set => _isLoaded = value;  }
        public string LoadingError { get => _loadingError;  set => _loadingError = value;  }
        
        public AppService(AppConfig appConfig, AppStateManager appStateManager, IAirlineService airlineService,
            IApiClient apiClient, DatabaseInterface databaseInterface, IEventAggregator events, IRulesCollection rulesCollection,
            IUserService userService, LicenseService licenseService)
        {
            _airlineService = airlineService;
            _appConfig = appConfig;
            _appStateManager = appStateManager;
            _apiClient = apiClient;
            _database = databaseInterface;
            _events = events;
            _rulesCollection = rulesCollection;
            _userService = userService;
            _licenseService = licenseService;
            
            // Subscribing here ties each service instance to the events from the moment it is
            // constructed.
            RegisterListeners();
        }

        private void RegisterListeners()
        {
            // The handler is an async lambda, so the publisher is not held up while LoadData runs
            // its network calls.
            _events.GetEvent<LoadDataAndSettings>().Subscribe(async _ =>
            {
                await LoadData();
            });
            
            // Reloads the stored record into app state after each save, then tells other listeners
            // that the app state changed.
            _events.GetEvent<SettingsSaved>().Subscribe((bool _) =>
            {
                _appStateManager.Settings = LoadSettings();
                _events.GetEvent<AppStateManagerChanged>().Publish(true);
            });
        }

        /// <summary>
        /// Treats settings as saved only when three things hold: the database file exists, a
        /// simulator type other than None is chosen, and a simulator path is set. LoadSettings also
        /// updates the app state's Settings as a side effect.
        /// </summary>
        public bool SettingsSaved()
        {
            if (!File.Exists(_appConfig.SettingsDatabasePath))
            {
                return false;
            }
            
            var settings = LoadSettings();
            if (settings.SimType == SimType.None)
            {
                return false;
            }

            if (string.IsNullOrEmpty(settings.SimulatorPath))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Returns a fresh Settings without touching app state when the file is missing, the
        /// collection is empty, or LiteDB throws on counting. Only a stored record replaces the app
        /// state's Settings and sets the Sentry "Sim" tag.
        /// </summary>
        public Settings LoadSettings()
        {
            if (!File.Exists(_appConfig.SettingsDatabasePath))
            {
                return new Settings();
            }
            
            try {
                // File-access failures end the process through ExitWithMessage, so the code below
                // only runs with the database loaded.
                _database.LoadDatabaseFile(_appConfig.SettingsDatabasePath);
            } catch(IOException ex) {
                ExitWithMessage(ex);
            } catch(UnauthorizedAccessException ex) {
                ExitWithMessage(ex);
            }
            
            lock (Lock)
            {
                ILiteCollection<Settings> settingsCollection =
                    _database.GetCollection<Settings>(_tableName);

                try
                {
                    if (settingsCollection == null || settingsCollection.Count() == 0)
                    {
                        return new Settings();
                    }
                }
                catch (LiteException ex)
                {
                    Log.Error("Error loading settings DB, " + ex.Message);
                    return new Settings();
                }

                // A null first entry falls back to defaults, so callers never receive null.
                _appStateManager.Settings = _database.GetFirstEntryFromCollection(settingsCollection) ?? new Settings();
            }
            
            SentryMetrics.SetTag("Sim", _appStateManager.Settings.SimType.Description());
            return _appStateManager.Settings;
        }
        
        /// <summary>
        /// Kept apart from LoadSettings so that only a failure loads the window library.
        /// </summary>
        private static void ExitWithMessage(Exception ex)
        {
            System.Windows.MessageBox.Show("Could not start: " + ex.Message);
            // Exit code -1 terminates the whole process right after the user dismisses the message
            // box.
            Environment.Exit(-1);
        }

        public void SaveSettings(Settings settings)
        {
            // Reloading the file inside the lock keeps a concurrent LoadSettings from switching
            // files between the load and the write.
            lock (Lock)
            {
                _database.LoadDatabaseFile(_appConfig.SettingsDatabasePath);
                // Fixed id 1 overwrites the previous record, so the collection holds one settings
                // entry.
                _database.Save(_tableName, 1, settings);    
            }
            // Published after the write, so the SettingsSaved listener reloads the record just
            // stored.
            _events.GetEvent<SettingsSaved>().Publish(true);
        }

        /// <summary>
        /// Reads the config cached by SaveConfigToDatabase. It gives an empty RemoteConfig when the
        /// file, the collection or its first entry is missing.
        /// </summary>
        public RemoteConfig LoadConfigFromDatabase()
        {
            if (!File.Exists(_appConfig.SettingsDatabasePath))
            {
                return new RemoteConfig();
            }
            
            lock(Lock)
            {
                var collection = _database.GetCollection<RemoteConfig>("config");
                if (collection == null || collection.Count() == 0)
                {
                    return new RemoteConfig();
                }

                return _database.GetFirstEntryFromCollection(collection) ?? new RemoteConfig();
            }
        }

        private void SaveConfigToDatabase(RemoteConfig config)
        {
            lock (Lock)
            {
                // Same fixed-id scheme as settings: each successful config load replaces the
                // single cached record.
                _database.Save("config", 1, config); 
            }
        }

        /// <summary>
        /// Only refreshes the downloadable config maps. It fetches no API data.
        /// </summary>
        public async Task Bootstrap()
        {
            await LoadConfigMaps();
        }

        public async Task LoadData()
        {
            // Settings are loaded before the client is created, and the client is created before
            // the three fetches, because all three use it.
            _appStateManager.Settings = LoadSettings();
            _apiClient.CreateClient(_appConfig.AirlineUrl, _appConfig.ApiVersion);
            
            try
            {
                // The three fetches run concurrently. LoadConfig and LoadUser raise LoadingError
                // on failure. Awaiting WhenAll rethrows the first fault only after all three
                // finish, and only LoadingError is handled here.
                await Task.WhenAll(
                    LoadConfig(), 
                    LoadUser(),
                    LoadAirlines()
                );
                
                IsLoaded = true;
                _events.GetEvent<ConfigLoaded>().Publish(_appStateManager.Config);

                // The returned task is not awaited, so LoadData can return while the logo
                // downloads are still running.
                LoadLogos();
            }
            catch (LoadingError ex)
            {
                IsLoaded = false;
                LoadingError = ex.Message;
                // Sends the user to the settings tab, where URL and key can be corrected.
                _events.GetEvent<ChangeTab>().Publish(SelectedTab.NavSettings);
            }
        }
        
        /// <summary>
        /// Fetches the remote config, validates its license key, and only then stores, persists and
        /// applies the config. Each failure path clears nothing but the license data, and a
        /// LoadingError stops the rest of LoadData from being marked loaded.
        /// </summary>
        private async Task LoadConfig()
        {
            var span = SentryMetrics.GetSpan(SentryMetrics.Category.ConfigLoad, "api-config");
            RemoteConfig config;
            try
            {
                config = await _apiClient.Config();
            }
            catch (Exception ex)
            {
                // Any API exception is rewrapped as LoadingError so LoadData's single catch
                // handles it.
                throw new LoadingError("Error connecting to phpVMS: " + ex.Message);
            }
            finally
            {
                span?.Finish();
            }
            
            if (config != null)
            {
                span = SentryMetrics.GetSpan(SentryMetrics.Category.ConfigLoad, "validate-license");
                var licenseEvent = _events.GetEvent<LicenseStatus>();
                
                try
                {
                    // A validation error leaves the app state's Config unchanged, since Config is
                    // assigned only after this call succeeds.
                    _appStateManager.LicenseData = await _licenseService.CheckLicenseKey(config.LicenseKey, _appConfig.AirlineUrl);
                }
                catch(InvalidLicenseException ex)
                {
                    _appStateManager.LicenseData = null;
                    Log.Error("InvalidLicenseException, ex=" + ex.Message + ", url=" + _appConfig.AirlineUrl);
                    // Listeners are told the license is invalid before the error propagates, with
                    // a distinct message for InvalidLicenseException versus other failures.
                    licenseEvent.Publish(false);
                    span?.Finish(ex);
                    throw new LoadingError("Invalid license: " + ex.Message);
                }
                catch (Exception ex)
                {
                    _appStateManager.LicenseData = null;
                    Log.Error("Error validating license, ex=" + ex.Message + ", url=" + _appConfig.AirlineUrl);
                    licenseEvent.Publish(false);
                    span?.Finish(ex);
                    throw new LoadingError("Error validating license: " + ex.Message);
                }
                licenseEvent.Publish(true);
                
                _appStateManager.Config = config;

                // The Discord application id is applied only for premium licenses.
                if (_appStateManager.LicenseData.IsPremium)
                {
                    _appStateManager.DiscordClient.SetApplicationId(config.DiscordApplicationId);
                }
                
                _appStateManager.AddLog($"Loaded {config.Rules.Count} rules");
                
                // Cached locally so LoadConfigFromDatabase can return the last good config.
                SaveConfigToDatabase(config);
                span?.Finish();
            }
            else
            {
                throw new LoadingError("Couldn't load config, check your URL and API Key");
            }

            // Rules are handed to the rules collection only after a valid, non-null config has
            // been stored.
            _rulesCollection.LoadRules(config.Rules);
        }
        
        /// <summary>
        /// Short-circuits in order, so SettingsSaved, which opens the database, runs only when the
        /// settings file exists and both the airline URL and the API key are non-empty.
        /// </summary>
        public bool AreSettingsSaved()
        {
            return File.Exists(Files.DatabaseFilePath("settings.db")) &&
                   !string.IsNullOrEmpty(_appConfig.AirlineUrl) &&
                   !string.IsNullOrEmpty(_appConfig.ApiKey) &&
                   SettingsSaved();
        }
        

        /// <summary>
        /// Prefers fresh API data and caches it through the airline service. A null API result
        /// falls back to the cache, and a message box is shown when the cache is also empty.
        /// UpdateAirlines is published only when some list was found.
        /// </summary>
        private async Task LoadAirlines()
        {
            var span = SentryMetrics.GetSpan(SentryMetrics.Category.ConfigLoad, "load-airlines");
            _appStateManager.Airlines = await _apiClient.Airlines();
            
            if (_appStateManager.Airlines == null)
            {
                _appStateManager.AddLog("Couldn't load airlines, falling back to cached data");
                _appStateManager.Airlines = _airlineService.Load();
                if (_appStateManager.Airlines == null)
                {
                    _appStateManager.MessageBox("Error", "Error loading airlines!");
                }
            } else {
                _airlineService.Save(_appStateManager.Airlines);
            }
            
            if (_appStateManager.Airlines != null)
            {
                _appStateManager.AddLog($"Loading {_appStateManager.Airlines.Count} airlines");
                _events.GetEvent<UpdateAirlines>().Publish(_appStateManager.Airlines);
            }
            
            span.Finish();
        }

        /// <summary>
        /// Only the first item of the news list is published. A null or empty list publishes
        /// nothing.
        /// </summary>
        public async Task LoadNews()
        {
            var news = await _apiClient.News();
            if (news == null || news.Count == 0)
            {
                return;
            }
            
            _events.GetEvent<UpdateNews>().Publish(news[0]);
        }

        /// <summary>
        /// A null user aborts loading with a LoadingError. Otherwise the user is saved locally,
        /// logged and published.
        /// </summary>
        private async Task LoadUser()
        {
            var span = SentryMetrics.GetSpan(SentryMetrics.Category.ConfigLoad, "load-user");
            _appStateManager.User = await _apiClient.User();
            
            if (_appStateManager.User == null)
            {
                span?.Finish();
                throw new LoadingError("Couldn't load user, please check URL and API key");
            }

            _userService.Save(_appStateManager.User);
            if (_appStateManager.User == null)
            {
                span?.Finish();
                return;
            }
            _appStateManager.AddLog($"Loaded pilot {_appStateManager.User.Name}");
            _events.GetEvent<UpdateUser>().Publish(_appStateManager.User);
            span?.Finish();
        }

        /// <summary>
        /// Show error box, publish events
        /// </summary>
        public void CompleteApplicationConfigurationAfterLoad()
        {
            // After a failed load, shows the stored error if there is one and moves to the
            // settings tab. After a successful load, republishes the airlines, config and user
            // already held in app state.
            if (!IsLoaded)
            {
                if (!string.IsNullOrEmpty(LoadingError))
                {
                    _appStateManager.InAppNotifier.Error(LoadingError);
                }
                _events.GetEvent<ChangeTab>().Publish(SelectedTab.NavSettings);
                return;
            }
            
            _events.GetEvent<UpdateAirlines>().Publish(_appStateManager.Airlines);
            _events.GetEvent<ConfigLoaded>().Publish(_appStateManager.Config);
            _events.GetEvent<UpdateUser>().Publish(_appStateManager.User);
        }

        /// <summary>
        /// Load latest map and engine configs
        /// </summary>
        private async Task LoadConfigMaps()
        {
            // Skipped entirely when the app configuration disables config downloads.
            if (Configuration.Values.App.DownloadConfig)
            {
                var span = SentryMetrics.GetSpan(SentryMetrics.Category.ConfigLoad, "download-config");
                await ConfigDownloader.DownloadConfig(Configuration.Values.App.ConfigUrl);
                // Init runs only after the download task has completed.
                Configuration.Init();
                span?.Finish();
            }
        }

        /// <summary>
        /// Load logos for splash/dashboard from remote config
        /// </summary>
        private async Task LoadLogos()
        {
            // Downloads or removes three branding assets keyed by the airline URL. Assets missing
            // from the config are deleted so stale images are not reused. It reads the app state's
            // Config and LicenseData, both set by LoadConfig before this runs.
            if (string.IsNullOrEmpty(_appConfig.AirlineUrl))
            {
                return;
            }
            
            // Load Dashboard banner
            var span = SentryMetrics.GetSpan(SentryMetrics.Category.ConfigLoad, "dl-dashboard-logo");
            if (!string.IsNullOrEmpty(_appStateManager.Config.DashboardLogo))
            {
                Log.Debug("Downloading dashboard logo, url=" + _appStateManager.Config.DashboardLogo);
                var assetPath = await HttpRequests.DownloadAsset(_appStateManager.Config.DashboardLogo, _appConfig.AirlineUrl, "dashboard_banner");
                // An empty asset path means nothing was saved, so BannerLoaded is not published.
                if (!string.IsNullOrEmpty(assetPath))
                {
                    _events.GetEvent<BannerLoaded>().Publish(true);
                }
            }
            else
            {
                Assets.DeleteAsset(_appConfig.AirlineUrl, "dashboard_banner");
            }
            span?.Finish();
            
            // Load splash logo
            span = SentryMetrics.GetSpan(SentryMetrics.Category.ConfigLoad, "dl-splash-logo");
            if (!string.IsNullOrEmpty(_appStateManager.Config.SplashScreenLogo))
            {
                Log.Debug("Downloading splash logo, url=" + _appStateManager.Config.SplashScreenLogo);
                await HttpRequests.DownloadAsset(_appStateManager.Config.SplashScreenLogo, _appConfig.AirlineUrl, "splash_logo");
            }
            else
            {
                Assets.DeleteAsset(_appConfig.AirlineUrl, "splash_logo");
            }
            span?.Finish();

            // load splash banner
            span = SentryMetrics.GetSpan(SentryMetrics.Category.ConfigLoad, "dl-splash-banner");
            // The splash banner is kept only for premium licenses. Otherwise any cached copy is
            // deleted even when the config names one.
            if (_appStateManager.LicenseData.IsPremium)
            {
                if (!string.IsNullOrEmpty(_appStateManager.Config.SplashScreenBanner))
                {
                    Log.Debug("Downloading splash banner, url=" + _appStateManager.Config.SplashScreenBanner);
                    await HttpRequests.DownloadAsset(_appStateManager.Config.SplashScreenBanner, _appConfig.AirlineUrl, "splash");
                }
                else
                {
                    Assets.DeleteAsset(_appConfig.AirlineUrl, "splash");
                }                
            }
            else
            {
                Assets.DeleteAsset(_appConfig.AirlineUrl, "splash");
            }

            span?.Finish();
        }
    }
}
