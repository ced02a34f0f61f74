using System;
using System.Globalization;

namespace AcarsLib.Utils
{
    public static class Dates
    {
        public static string ToIso8601(DateTime dt)
        {
            // The value is converted to UTC first, so K emits "Z". FFFFFFF drops trailing zeros
            // and the point, so 12:00:00.5 gives "12:00:00.5Z" and a whole second gives
            // "12:00:00Z".
            return dt.ToUniversalTime().ToString(@"yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns relative text for dates under 31 days old. Future dates and anything older give
        /// null.
        /// </summary>
        public static string GetPrettyDate(DateTime d)
        {
            // 1.
            // Get time span elapsed since the date.
            TimeSpan s = DateTime.Now.Subtract(d);

            // 2.
            // Get total number of days elapsed.
            int dayDiff = (int)s.TotalDays;

            // 3.
            // Get total number of seconds elapsed.
            int secDiff = (int)s.TotalSeconds;

            // 4.
            // Don't allow out of range values.
            if (dayDiff < 0 || secDiff < 0 || dayDiff >= 31) {
                return null;
            }

            // 5.
            // Handle same-day times.
            if (dayDiff == 0) {
                // A.
                // Less than one minute ago.
                if (secDiff < 60) {
                    return "just now";
                }
                // B.
                // Less than 2 minutes ago.
                if (secDiff < 120) {
                    return "1 minute ago";
                }
                // C.
                // Less than one hour ago.
                if (secDiff < 3600) {
                    // Minutes are rounded down, so 150 seconds gives "2 minutes ago".
                    return string.Format("{0} minutes ago",
                        Math.Floor((double)secDiff / 60));
                }
                // D.
                // Less than 2 hours ago.
                if (secDiff < 7200) {
                    return "1 hour ago";
                }
                // E.
                // Less than one day ago.
                if (secDiff < 86400) {
                    return string.Format("{0} hours ago",
                        Math.Floor((double)secDiff / 3600));
                }
            }
            // 6.
            // Handle previous days.
            if (dayDiff == 1) {
                // Days count whole 24-hour spans, so "yesterday" means 24 to 48 hours ago, not the
                // previous calendar day.
                return "yesterday";
            }
            if (dayDiff < 7) {
                return string.Format("{0} days ago",
                    dayDiff);
            }
            if (dayDiff < 31) {
                // Weeks are rounded up, so 8 days gives "2 weeks ago" and 30 days gives "5 weeks
                // ago".
                return string.Format("{0} weeks ago",
                    Math.Ceiling((double)dayDiff / 7));
            }

            return null;
        }
    }
}
