/*
 * Start-up and error-reporting code for a Prism WPF application. The constructor sets culture and
 * logging first, then loads configuration and exits with code -1 if that fails. It then rebuilds
 * the logger from the configuration, hooks error reporting, runs `Migrate`, opens a Sentry
 * start-up transaction and prepares directories and the database. Prism's `RegisterTypes` fills
 * the container, and `CreateShell` shows the splash window, blocks until its bootstrap finishes,
 * then resolves the main window and closes the start-up transaction. Unhandled exceptions from the
 * AppDomain, the task scheduler and the dispatcher all go to one reporting method.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using Acars.AirportDatabase;
using Acars.ApiClient;
using Acars.ApiClient.Flurl;
using Acars.Controllers;
using Acars.Database;
using Acars.Lib;
using Acars.Rules;
using Acars.Services;
using Acars.Services.Interface;
using Acars.SimClient;
using Acars.Utils;
using Acars.StateMachine;
using Acars.Views;
using Acars.Views.ViewModels;
using AcarsLib.Interfaces;
using AcarsLib.Licensing;
using AcarsLib.Lib;
using NLog;
using Sentry;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using DataWindow = Acars.Views.DataWindow;
using Application = System.Windows.Application;
using Configuration = Acars.Configuration;
using AcarsLib.Utils;

namespace Acars
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Static logger, usable from the constructor before any instance state or configuration
        /// exists.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Held in a field so `CreateShell` can show the splash window and then run its bootstrap
        /// on the same instance.
        /// </summary>
        private SplashWindow _splash;
        /// <summary>
        /// Static field, so the single-instance mutex object stays reachable for as long as the
        /// application runs.
        /// </summary>
        static Mutex _mutex = null;
        public App()
        {
            // Logging comes first so every later start-up step, including a failed configuration
            // load, can write to the log. The logger is set up again and error reporting is set up
            // once the configuration has loaded, so both take its values.
            InitializeLogger();
            // Setting the culture this early means the start-up log lines and the configuration
            // load below already use en-US formatting.
            InitializeCultures();

            Log.Info("===================================================");
            Log.Info("vmsACARS Startup, Version: " + Utils.Version.GetVersion());
            Log.Info("Windows Version: " + WindowsVersion.GetVersion());
            Log.Info($"Working Directory: {Files.RootPath}");

            try
            {
                // `Configuration.Values` is read by the second logger setup and by error
                // reporting, so both come after this call.
                Configuration.Init();
            }
            catch (Exception ex)
            {
                Log.Fatal("Could not load configuration: " + ex.Message);
                // Exits the process at once, so nothing later in the constructor runs on a bad
                // configuration.
                Environment.Exit(-1);
            }

            InitializeLogger();
            InitializeErrorHandlers();

            // Runs only after configuration, logging and error handlers are in place, so a failing
            // migration is both logged and reported.
            Migrate.Run();

            // The later spans ("prism-startup", "register-types", "splash", "bootstrap-config")
            // are fetched by this same category, and `CreateShell` ends the transaction.
            SentryMetrics.StartTransaction(SentryMetrics.Category.Startup);
            BootstrapConfig();
        }
        private void PrismApplication_Startup(object sender, StartupEventArgs e)
        {
            ISpan prismStart = SentryMetrics.GetSpan(SentryMetrics.Category.Startup, "prism-startup");
            // Takes initial ownership of a named system mutex. `createdNew` is false when another
            // process already created "acars", which marks a second running copy.
            _mutex = new Mutex(true, "acars", out bool createdNew);

            if (!createdNew)
            {
                MessageBox.Show("ACARS is already running!", "acars");
                Application.Current.Shutdown();
            }
            
            // Spans are finished with `?.` because `GetSpan` may return null, for example when no
            // transaction is active.
            prismStart?.Finish();
            ISpan appCenterInit = SentryMetrics.GetSpan(SentryMetrics.Category.Startup, "appcenter-init");
            AppCenterUtil.Initialize();
            appCenterInit?.Finish();
        }
        private void InitializeLogger()
        {
            // NLog writes its own configuration or target failures to this separate file, at Error
            // level only.
            global::NLog.Common.InternalLogger.LogFile = (string)(Files.LogsPath / "nlog.error.log");
            global::NLog.Common.InternalLogger.LogLevel = LogLevel.Error;

            // Each entry looks like "month-day hour:minute:second|LEVEL; message". When an
            // exception is attached, it follows on a new line with data, source, method and up to
            // 10 inner exceptions. The `\\:` escapes the colons so the layout parser does not read
            // them as option separators.
            const string layout = "${date:format=MM-dd HH\\:mm\\:ss}|"
                                  + "${level:uppercase=true}; "
                                  + "${message}"
                                  + "${onexception:"
                                  + "${newline}"
                                  + "${exception:format=toString,Data,Source,method:maxInnerExceptionLevel=10:innerFormat=toString}}";

            var config = new global::NLog.Config.LoggingConfiguration();
            // The target name "file" matters, because `SetLogLevel` finds the rules to change by
            // this name.
            var fileTarget = new global::NLog.Targets.FileTarget("file")
            {
                FileName = (Files.LogsPath / "log.txt").ToString(),
                CreateDirs = true,
                ArchiveEvery = global::NLog.Targets.FileArchivePeriod.Day,
                KeepFileOpen = true,
                OpenFileCacheTimeout = 10,
                Layout = layout
            };
            // The rule starts out at Trace through Fatal. `SetLogLevel` then raises its lower
            // bound to the configured level.
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, fileTarget, "*");
            global::NLog.LogManager.Configuration = config;
            global::NLog.LogManager.ReconfigExistingLoggers();

            NLog.LogLevel logLevel;
            try
            {
                // `FromString` throws on an unknown level name. The fallback below then uses Debug
                // instead of stopping start-up.
                logLevel = NLog.LogLevel.FromString(Configuration.Values.Logger.Level);
            }
            catch (Exception)
            {
                Log.Error(
                    $"Invalid log level of \"{Configuration.Values.Logger.Level}\", defaulting to debug");
                logLevel = NLog.LogLevel.Debug;
            }

            SetLogLevel(logLevel);
        }

        /// <summary>
        /// "Off" suspends all logging instead of changing any rule. Any other level resumes logging
        /// if it was suspended, then narrows every rule that writes to "file". For example, "Warn"
        /// leaves Warn, Error and Fatal.
        /// </summary>
        private static void SetLogLevel(NLog.LogLevel level)
        {
            if (level == NLog.LogLevel.Off)
            {
                global::NLog.LogManager.SuspendLogging();
                global::NLog.LogManager.ReconfigExistingLoggers();
                return;
            }

            if (!global::NLog.LogManager.IsLoggingEnabled())
            {
                global::NLog.LogManager.ResumeLogging();
            }

            foreach (var rule in global::NLog.LogManager.Configuration.LoggingRules)
            {
                foreach (var target in rule.Targets)
                {
                    if (target.Name != "file") continue;
                    rule.SetLoggingLevels(level, global::NLog.LogLevel.Fatal);
                }
            }
            // Loggers that already exist, such as the static `Log`, only pick up changed rules
            // after this call.
            global::NLog.LogManager.ReconfigExistingLoggers();
        }
        
        private void InitializeCultures()
        {
            var culture = CultureInfo.CreateSpecificCulture("en-US");

            try
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                // The default thread cultures also make new threads and thread-pool work use
                // en-US, not just the current thread.
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
            catch (Exception e)
            {
                Log.Error("Error setting thread culture: " + e.Message);
            }

            try
            {
                // Without this, WPF bindings format with the element's `Language` value and not
                // the thread culture. `OverrideMetadata` throws if it is called a second time for
                // the same type, which the catch turns into a log entry.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(
                        XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
            }
            catch (Exception e)
            {
                Log.Error("Error setting framework culture: " + e.Message);
            }
        }

        /// <summary>
        /// Every service is a singleton, so all view models and services resolving the same type
        /// share one instance for the whole run.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            ISpan registerTypes = SentryMetrics.GetSpan(SentryMetrics.Category.Startup, "register-types");

            containerRegistry.RegisterSingleton<IEventAggregator, EventAggregator>();
            containerRegistry.RegisterSingleton<AppStateManager, AppStateManager>();
            containerRegistry.RegisterSingleton<AppConfig, AppConfig>();

            containerRegistry.RegisterSingleton<IDatabaseInterface, DatabaseInterface>();
            // Registered under the concrete type as well as the interface, so classes that ask for
            // `DatabaseInterface` directly can also be resolved.
            containerRegistry.RegisterSingleton<DatabaseInterface, DatabaseInterface>();
            
            containerRegistry.RegisterSingleton<IUserService, UserService>();
            containerRegistry.RegisterSingleton<ISimManager, SimManager>();

            containerRegistry.RegisterSingleton<IApiClient, ApiClient.Flurl.ApiClient>();
            containerRegistry.RegisterSingleton<IAppService, AppService>();
            containerRegistry.RegisterSingleton<AirportDatabase.AirportDatabase, AirportDatabase.AirportDatabase>();
            containerRegistry.RegisterSingleton<IStateMachine, StateMachine.StateMachine>();

            containerRegistry.RegisterSingleton<IAirlineService, AirlineService>();
            containerRegistry.RegisterSingleton<IRulesCollection, RulesCollection>();
            containerRegistry.RegisterSingleton<IRulesService, RulesService>();
            containerRegistry.RegisterSingleton<PirepService, PirepService>();
            containerRegistry.RegisterSingleton<IPirepController, PirepController>();
            containerRegistry.RegisterSingleton<ISubfleetService, SubfleetService>();

            containerRegistry.RegisterSingleton<LicenseService, LicenseService>();

            containerRegistry.RegisterSingleton<FlightService, FlightService>();
            containerRegistry.RegisterSingleton<UpdateCheck, UpdateCheck>();
            
            // Explicit view-to-view-model pairs, used when a view has its view model wired
            // automatically by Prism.
            ViewModelLocationProvider.Register<MainWindow, MainWindowViewModel>();
            ViewModelLocationProvider.Register<SplashWindow, SplashWindowViewModel>();

            ViewModelLocationProvider.Register<Dashboard, DashboardViewModel>();
            ViewModelLocationProvider.Register<AcarsForm, AcarsFormViewModel>();
            ViewModelLocationProvider.Register<FlightSearch, FlightSearchViewModel>();
            ViewModelLocationProvider.Register<LiveFlight, LiveFlightViewModel>();
            ViewModelLocationProvider.Register<LiveMap, LiveMapViewModel>();
            ViewModelLocationProvider.Register<Settings, SettingsViewModel>();
            ViewModelLocationProvider.Register<Summary, SummaryViewModel>();
            ViewModelLocationProvider.Register<Briefing, BriefingViewModel>();

            ViewModelLocationProvider.Register<DataWindow, DataWindowViewModel>();
            
            registerTypes?.Finish();
        }

        protected override Window CreateShell()
        {
            _splash = Container.Resolve<SplashWindow>();
            _splash.Show();
            
            ISpan outer = SentryMetrics.GetSpan(SentryMetrics.Category.Startup, "splash");
            // `Bootstrap` runs on the thread pool with no UI synchronization context, so its
            // awaits do not need the UI thread that `Wait` is blocking. A failure comes back from
            // `Wait` as an `AggregateException`.
            Task.Run(async () =>
            {
               await _splash.Bootstrap();
               return;
            }).Wait();
            outer.Finish();
            
            MainWindow retVal = Container.Resolve<MainWindow>();
            // Closes the transaction opened in the constructor, so start-up time covers everything
            // up to the main window being resolved.
            SentryMetrics.EndTransaction(SentryMetrics.Category.Startup);
            return retVal;
        }

        private void BootstrapConfig()
        {
            ISpan bootstrapConfig = SentryMetrics.GetSpan(SentryMetrics.Category.Startup, "bootstrap-config");
            // Directories are created before the database is configured.
            Files.CreateDirectories();
            DatabaseConfig.ConfigureDatabase();
            bootstrapConfig?.Finish();
        }
        
        private static void PostUpdateCleanup()
        {
        }
        
        private void InitializeErrorHandlers()
        {
            // Sentry is initialised before the handlers are attached, so the first exception that
            // reaches them can already be reported.
            ConfigureErrorReportingService();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        private static void ConfigureErrorReportingService()
        {
            // Release type and trace sample rate come from configuration, which is why this runs
            // only after `Configuration.Init`.
            SentryMetrics.Init(Configuration.Values.App.ReleaseType, Configuration.Values.Logger.TraceSampleRate);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleExceptionCatch((Exception)e.ExceptionObject);
        }

        private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            HandleExceptionCatch(e.Exception);
        }

        /// <summary>
        /// `e.Handled` is not set, so WPF's default handling of the exception still follows the
        /// report.
        /// </summary>
        private static void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            HandleExceptionCatch(e.Exception);
        }

        /// <summary>
        /// All three handlers end here, and each exception is sent with its stack through
        /// `SentryMetrics`.
        /// </summary>
        private static void HandleExceptionCatch(Exception ex)
        {
            SentryMetrics.CaptureExceptionStack(ex, null, "");
        }
    }
}
