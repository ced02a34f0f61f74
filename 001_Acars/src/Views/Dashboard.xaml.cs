using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Acars.Events;
using Acars.Utils;
using NLog;
using Prism.Events;

namespace Acars.Views
{
    /// <summary>
    /// The pilot and the latest news; shows the airline's dashboard banner once it is downloaded.
    /// </summary>
    public partial class Dashboard : UserControl
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly AppConfig _appConfig;

        public Dashboard(IEventAggregator events, AppConfig appConfig)
        {
            InitializeComponent();
            _appConfig = appConfig;
            SetBannerImage(true);
            events.GetEvent<BannerLoaded>().Subscribe(SetBannerImage, ThreadOption.UIThread);
        }

        private void SetBannerImage(bool loaded)
        {
            try
            {
                AbsolutePath filePath = Files.AssetsFilePath(_appConfig.AirlineUrl, "dashboard_banner");
                if (!File.Exists((string)filePath))
                {
                    return;
                }
                // Loaded whole, so the file is not held open; the view sizes it.
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(filePath);
                image.EndInit();
                DashboardBanner.Source = image;
            }
            catch (Exception ex)
            {
                Log.Error("Dashboard banner error: " + ex.Message);
            }
        }
    }
}
