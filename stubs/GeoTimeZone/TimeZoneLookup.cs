// Stand-in for GeoTimeZone (not served here): TimeZoneLookup.GetTimeZone without the package's
// time-zone border data. It gives the nautical time zone of the longitude (15 degrees a zone, as
// ships keep time), an IANA id ("Etc/GMT-1" is UTC+1) that TimeZoneConverter resolves.
using System;
using System.Collections.Generic;

namespace GeoTimeZone
{
    public class TimeZoneResult
    {
        public TimeZoneResult(string result)
        {
            Result = result;
            AlternativeResults = new List<string>();
        }

        public string Result { get; }
        public IList<string> AlternativeResults { get; }
    }

    public static class TimeZoneLookup
    {
        public static TimeZoneResult GetTimeZone(double latitude, double longitude)
        {
            if (latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180)
            {
                throw new ArgumentOutOfRangeException(nameof(latitude), "Latitude or longitude out of range");
            }

            var offset = (int)Math.Round(longitude / 15.0);
            // Etc ids carry the inverted sign: Etc/GMT-1 is one hour ahead of UTC.
            return new TimeZoneResult(offset == 0 ? "Etc/UTC" : $"Etc/GMT{(offset > 0 ? "-" : "+")}{Math.Abs(offset)}");
        }
    }
}
