using System;
using System.IO;
using System.Windows.Controls;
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
                System.Drawing.Bitmap bitmap;
                // A copy, so the file is not held open.
                using (System.Drawing.Bitmap bitmap2 = new System.Drawing.Bitmap((string)filePath))
                {
                    bitmap = new System.Drawing.Bitmap(bitmap2);
                }
                System.Drawing.Size size = Images.ResizeKeepAspect(bitmap.Size, 600, 150, false);
                DashboardBanner.Width = size.Width;
                DashboardBanner.Height = size.Height;
                DashboardBanner.Source = Images.CreateBitmapSourceFromGdiBitmap(bitmap);
                bitmap.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("Dashboard banner error: " + ex.Message);
            }
        }
    }
}
