/*
 * Wraps the App Center SDK. Initialize sets the country code from the current region and starts
 * the Analytics service. The TrackEvent overloads send named events, optionally with one key/value
 * property, and log App Center failures through NLog instead of letting them propagate. TrackError
 * reuses the three-argument overload with the event name "Error".
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using NLog;

namespace AcarsLib.Lib
{
    public class AppCenterUtil
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public static void Initialize()
        {
            // The two-letter ISO code comes from RegionInfo.CurrentRegion, which follows the
            // machine's regional settings.
            AppCenter.SetCountryCode(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
            AppCenter.Start("APPCENTER_APP_SECRET", typeof(Analytics));
        }

        public static void EraseAppCenterDatabase()
        {
            // Hack to prevent stupid UnauthorizedAccessException from appcenter w/ database.db
            var x = AppCenter.GetInstallIdAsync().Result;
        }

        public static void TrackError(string source, string details)
        {
            TrackEvent("Error", source, details);
        }

        public static void TrackEvent(string eventName)
        {
            try
            {
                Analytics.TrackEvent(eventName);
            }
            catch (AppCenterException e)
            {
                Log.Error("AppCenterError: " + e.Message);
            }
        }

        public static void TrackEvent(string eventName, string key, string value)
        {
            try
            {
                Analytics.TrackEvent(eventName, new Dictionary<string, string> {
                    { key, value }
                });
            }
            catch (AppCenterException e)
            {
                Log.Error("AppCenterError: " + e.Message);
            }
        }

        private static ErrorAttachmentLog[] GetErrorAttachmentLogs(ErrorReport report)
        {
            return new ErrorAttachmentLog[]
            {
                ErrorAttachmentLog.AttachmentWithText("logs", "logs/log.txt")
            };
        }
    }
}
