/*
 * Formats times and dates as short display strings: a span as hours, minutes and seconds, an
 * instant as an ISO 8601 UTC stamp, a minute count as a duration bucket label, and a past moment
 * as relative text such as "5 minutes ago". Each method stands alone and shares no state.
 */
using System;
using System.Globalization;

namespace AcarsLib.Utils
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// Only the Hours, Minutes and Seconds components are used, so the Days part of a span is
        /// not shown; 1h 5m 9s gives "01h 05m 09s", and 5m 9s gives "05m 09s" with no hour part.
        /// </summary>
        public static string HumanReadableTime(TimeSpan time, bool includeSeconds = true)
        {
            var display = "";
            if (time.Hours > 0)
            {
                var h = time.Hours.ToString().PadLeft(2, '0');
                display += h + "h ";
            }

            var m = time.Minutes.ToString().PadLeft(2, '0');
            display += m + "m";
            if (includeSeconds == false) return display;
            var s = time.Seconds.ToString().PadLeft(2, '0');
            display += " " + s + "s";
            return display;
        }

        public static string ToIso8601(DateTime dt)
        {
            // ToUniversalTime treats an Unspecified kind as local time, and the result has Utc
            // kind, so the K specifier writes a trailing "Z".
            return dt.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each bucket includes its upper bound, so 30 gives "0-30m", 45 gives "0-1hr", 61 gives
        /// "1-2hr" and 1201 gives "&gt; 20hr"; zero and negative counts fall in "0-30m".
        /// </summary>
        public static string TimeRangeString(int minutes)
        {
            string range;
            if (minutes <= 30) range = "0-30m";
            else if (minutes <= 60) range = "0-1hr";
            else if (minutes <= 120) range = "1-2hr";
            else if (minutes <= 180) range = "2-3hr";
            else if (minutes <= 240) range = "3-4hr";
            else if (minutes <= 300) range = "4-5hr";
            else if (minutes <= 360) range = "5-6hr";
            else if (minutes <= 420) range = "6-7hr";
            else if (minutes <= 480) range = "7-8hr";
            else if (minutes <= 540) range = "8-9hr";
            else if (minutes <= 600) range = "9-10hr";
            else if (minutes <= 660) range = "10-11hr";
            else if (minutes <= 720) range = "11-12hr";
            else if (minutes <= 780) range = "12-13hr";
            else if (minutes <= 840) range = "13-14hr";
            else if (minutes <= 900) range = "14-15hr";
            else if (minutes <= 960) range = "15-16hr";
            else if (minutes <= 1020) range = "16-17hr";
            else if (minutes <= 1080) range = "17-18hr";
            else if (minutes <= 1140) range = "18-19hr";
            else if (minutes <= 1200) range = "19-20hr";
            else range = "> 20hr";

            return range;
        }

        /// <summary>
        /// Compares against local DateTime.Now, so a UTC input is off by the local offset; a future
        /// date or one 31 or more days old returns null.
        /// </summary>
        public static string GetPrettyDate(DateTime d)
        {
            // 1.
            // Get time span elapsed since the date.
            var s = DateTime.Now.Subtract(d);
 
            // 2.
            // Get total number of days elapsed.
            var dayDiff = (int)s.TotalDays;
 
            // 3.
            // Get total number of seconds elapsed.
            var secDiff = (int)s.TotalSeconds;
 
            // 4.
            // Don't allow out of range values.
            if (dayDiff < 0 || secDiff < 0 || dayDiff >= 31)
            {
                return null;
            }
 
            // 5.
            // Handle same-day times.
            if (dayDiff == 0)
            {
                // A.
                // Less than one minute ago.
                if (secDiff < 60)
                {
                    return "just now";
                }
 
                // B.
                // Less than 2 minutes ago.
                if (secDiff < 120)
                {
                    return "1 minute ago";
                }
 
                // C.
                // Less than one hour ago.
                if (secDiff < 3600)
                {
                    // Floors the minutes, so 150 seconds gives "2 minutes ago".
                    return string.Format("{0} minutes ago",Math.Floor((double)secDiff/60));
                }
 
                // D.
                // Less than 2 hours ago.
                if (secDiff < 7200)
                {
                    return "1 hour ago";
                }
 
                // E.
                // Less than one day ago.
                if (secDiff < 86400)
                {
                    // Floors the hours, so 9000 seconds gives "2 hours ago".
                    return string.Format("{0} hours ago",Math.Floor((double)secDiff/3600));
                }
            }
 
            // 6.
            // Handle previous days.
            if (dayDiff == 1)
            {
                return "yesterday";
            }
 
            if (dayDiff < 7)
            {
                return string.Format("{0} days ago",dayDiff);
            }
 
            if (dayDiff < 31)
            {
                // Rounds weeks up, so 7 days gives "1 weeks ago" and 8 days gives "2 weeks ago".
                return string.Format("{0} weeks ago",
                    Math.Ceiling((double)dayDiff/7));
            }

            return null;
        }
    }
}
