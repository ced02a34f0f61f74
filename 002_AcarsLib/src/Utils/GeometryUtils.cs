/*
 * Helpers for headings and positions near runways: they fold headings into a range, test whether
 * two headings lie within an arc of each other, and estimate how far a position is from the nearer
 * runway end by sampling points along that end's edge.
 */
using System;
using AcarsLib.SimObjects;
using FSUIPC;
using GeoCoordinatePortable;

namespace AcarsLib.Utils
{
    public static class GeometryUtils
    {
        public const int SplitLinePoints = 15;

        public static int NormalizeHeading(this double heading)
        {
            return NormalizeHeading((int)heading);
        }

        /// <summary>
        /// Keeps 0 to 360 inclusive, so 360 stays 360, 370 gives 10 and -30 gives 330.
        /// </summary>
        public static int NormalizeHeading(int heading)
        {
            var h = heading;
            while (h > 360) h -= 360;
            while (h < 0) h += 360;

            return h;
        }

        /// <summary>
        /// For headings 0 to 360, diff3 is the smaller angle between them; heading 350 and user 10
        /// give diff 340, diff2 160, diff3 20, within the default 45.
        /// </summary>
        public static bool FacingGeneralDirection(double heading, double userHeading, int arc = 90)
        {
            // Integer division, so an odd arc of 91 still allows 45 each side.
            var difference = arc / 2;
            var diff = Math.Abs(userHeading - heading);
            var diff2 = Math.Abs(diff - 180);
            var diff3 = Math.Abs(180 - diff2);
            return diff3 <= difference;
        }
        /// <summary>
        ///     Simple method to get closest distance of a aircraft from a runway's two end edges
        /// </summary>
        /// <param name="location"></param>
        /// <param name="runway"></param>
        /// <returns></returns>
        public static double DistanceToEdges(FsLatLonPoint location, FsRunway runway)
        {
            var here = new GeoCoordinate(location.Latitude.DecimalDegrees, location.Longitude.DecimalDegrees);
            var d1 = here.GetDistanceTo(runway.GeoBounds[0]);
            var d2 = here.GetDistanceTo(runway.GeoBounds[1]);

            // The nearer of bounds 0 and 1 picks which end edge to sample: 1 with 2, or 0 with 3.
            if (d1 > d2)
            {
                // The result is the smallest distance to the sampled points, so it approximates
                // the true distance to the edge.
                var split = SplitLine(runway.GeoBounds[1], runway.GeoBounds[2], SplitLinePoints);
                var v = here.GetDistanceTo(split[0]);
                foreach (var s in split)
                {
                    var n = here.GetDistanceTo(s);
                    if (n < v) v = n;
                }

                return v;
            }
            else
            {
                var split = SplitLine(runway.GeoBounds[0], runway.GeoBounds[3], SplitLinePoints);
                var v = here.GetDistanceTo(split[0]);
                foreach (var s in split)
                {
                    var n = here.GetDistanceTo(s);
                    if (n < v) v = n;
                }

                return v;
            }
        }

        /// <summary>
        /// Points lie at fractions i/count from p1, up to (count-1)/count, then p1 and p2 are
        /// appended, so count 15 gives 17 points with p1 twice.
        /// </summary>
        public static GeoCoordinate[] SplitLine(GeoCoordinate p1, GeoCoordinate p2, int count)
        {
            var newPoints = new GeoCoordinate[count + 2];
            for (var i = 0; i < count; i++)
            {
                var lat = p1.Latitude + i * (p2.Latitude - p1.Latitude) / count;
                var lon = p1.Longitude + i * (p2.Longitude - p1.Longitude) / count;

                newPoints[i] = new GeoCoordinate(lat, lon);
            }

            newPoints[count] = p1;
            newPoints[++count] = p2;
            return newPoints;
        }
    }
}
