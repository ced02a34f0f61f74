/*
 * Shows a splash window branded with optional per-airline banner and logo images, runs the update
 * check during construction, and closes itself once a WindowLoaded event is published. Bootstrap
 * is awaited separately by its caller: it initialises app services, configuration and the URI
 * scheme, picks the startup tab, and queues the accent colour and theme onto the UI dispatcher.
 * Image failures are only logged, so the splash still appears without them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Acars.Events;
using Acars.Lib;
using Acars.Services.Interface;
using Acars.Utils;
using Acars.Views.Components;
using AcarsLib.Enums;
using AcarsLib.Utils;
using NLog;
using Prism.Events;

namespace Acars.Views;

public partial class SplashWindow : Window
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private readonly IEventAggregator _events;

    private readonly AppConfig _appConfig;

    private readonly AppStateManager _appStateManager;

    private readonly IAppService _appService;

    /// <summary>
    /// The images are posted to the main thread, but the update check runs synchronously here, so
    /// construction does not finish until CheckForUpdate returns. The WindowLoaded listener is
    /// registered last.
    /// </summary>
    public SplashWindow(IEventAggregator events, AppConfig appConfig, AppStateManager appStateManager, IAppService appService, UpdateCheck updateCheck)
    {
        InitializeComponent();
        _events = events;
        _appConfig = appConfig;
        _appService = appService;
        _appStateManager = appStateManager;
        DispatcherHelper.RunOnMainThread(delegate
        {
            SetBannerImage();
            SetLogoImage();
        });
        Sentry.ISpan span = SentryMetrics.GetSpan(SentryMetrics.Category.App, "update-check");
        updateCheck.CheckForUpdate();
        span.Finish();
        RegisterListeners();
    }

    private void RegisterListeners()
    {
        // Whichever code publishes WindowLoaded closes this splash window.
        _events.GetEvent<WindowLoaded>().Subscribe(delegate
        {
            Close();
        });
    }

    /// <summary>
    /// Returns true with the Settings tab when settings were never saved, skipping data loading and
    /// theming. Returns false when LoadData throws, and the exception is discarded. Otherwise it
    /// returns true with the Dashboard tab once the theme update is queued.
    /// </summary>
    public async Task<bool> Bootstrap()
    {
        await _appService.Bootstrap();
        Configuration.Init();
        RegisterUriScheme.Register();
        if (!_appService.AreSettingsSaved())
        {
            _appStateManager.StartupTab = SelectedTab.Settings;
            return true;
        }
        try
        {
            await _appService.LoadData();
        }
        catch (Exception)
        {
            return false;
        }
        // BeginInvoke queues the theme work without waiting, so Bootstrap may return before the
        // accent colour is applied. The default accent is replaced only for a premium license with
        // a non-empty PrimaryThemeColor; if that value fails to convert, the error is logged and
        // the default stays.
        Application.Current.Dispatcher.BeginInvoke((Action)delegate
        {
            System.Windows.Media.Color accentColor = Acars.Utils.Color.ConvertFromHex("#0078D7");
            if (_appStateManager.LicenseData != null && _appStateManager.LicenseData.IsPremium)
            {
                try
                {
                    string primaryThemeColor = _appStateManager.Config.PrimaryThemeColor;
                    if (!string.IsNullOrEmpty(primaryThemeColor))
                    {
                        accentColor = Acars.Utils.Color.ConvertFromHex(primaryThemeColor);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error translating main accent color: " + ex.Message);
                }
            }
            ThemeManagerProxy.Current.AccentColor = accentColor;
            ThemeManagerProxy.Current.UpdateApplicationTheme(_appStateManager.Settings.UserTheme);
        });
        _appStateManager.StartupTab = SelectedTab.Dashboard;
        return true;
    }

    private void SetBannerImage()
    {
        Sentry.ISpan span = SentryMetrics.GetSpan(SentryMetrics.Category.App, "set-banner-image");
        try
        {
            AbsolutePath filePath = Files.AssetsFilePath(_appConfig.AirlineUrl, "splash");
            // A missing banner file is not treated as an error, and the image element keeps its
            // XAML state.
            if (!File.Exists((string)filePath))
            {
                return;
            }
            System.Drawing.Bitmap bitmap;
            // Copying into a new Bitmap and disposing the one read from disk releases GDI+'s hold
            // on the file, since a file-loaded Bitmap keeps its file open.
            using (System.Drawing.Bitmap original = new System.Drawing.Bitmap((string)filePath))
            {
                bitmap = new System.Drawing.Bitmap(original);
            }
            // The displayed size comes from ResizeKeepAspect with a 500 by 375 bound, while the
            // logo below uses 150 by 150.
            System.Drawing.Size size = Images.ResizeKeepAspect(bitmap.Size, 500, 375, false);
            VaSplashBanner.Width = size.Width;
            VaSplashBanner.Height = size.Height;
            VaSplashBanner.Source = Images.CreateBitmapSourceFromGdiBitmap(bitmap);
            bitmap.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error("Splash banner error: " + ex.Message);
        }
        finally
        {
            span?.Finish();
        }
    }

    private void SetLogoImage()
    {
        Sentry.ISpan span = SentryMetrics.GetSpan(SentryMetrics.Category.App, "logo-image");
        try
        {
            AbsolutePath filePath = Files.AssetsFilePath(_appConfig.AirlineUrl, "splash_logo");
            if (File.Exists((string)filePath))
            {
                System.Drawing.Bitmap bitmap;
                using (System.Drawing.Bitmap original = new System.Drawing.Bitmap((string)filePath))
                {
                    bitmap = new System.Drawing.Bitmap(original);
                }
                System.Drawing.Size size = Images.ResizeKeepAspect(bitmap.Size, 150, 150, false);
                VaSplashLogo.Width = size.Width;
                VaSplashLogo.Height = size.Height;
                VaSplashLogo.Source = Images.CreateBitmapSourceFromGdiBitmap(bitmap);
                bitmap.Dispose();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Splash image error: " + ex.Message);
        }
        finally
        {
            span.Finish();
        }
    }

}
