// Stand-in for the FSUIPC client library's latitude/longitude types (package FSUIPCClientDLL is not
// served here). Only the members this project calls; the maths is real great-circle maths on a
// spherical earth.
using System;

namespace FSUIPC
{
    public struct FsLatitude
    {
        // FSUIPC stores latitude as 64-bit units: 10001750 m (pole to equator) * 2^32 per 90 degrees.
        private const double UnitsPerDegree = 10001750.0 * 65536.0 * 65536.0 / 90.0;

        public FsLatitude(double decimalDegrees)
        {
            DecimalDegrees = decimalDegrees;
        }

        /// <summary>
        /// isDecimalDegrees false reads the value as FSUIPC units.
        /// </summary>
        public FsLatitude(double value, bool isDecimalDegrees)
        {
            DecimalDegrees = isDecimalDegrees ? value : value / UnitsPerDegree;
        }

        public double DecimalDegrees { get; }

        public override string ToString() => DecimalDegrees.ToString("F6");
    }

    public struct FsLongitude
    {
        // FSUIPC stores longitude as 64-bit units: 2^64 per 360 degrees.
        private const double UnitsPerDegree = 65536.0 * 65536.0 * 65536.0 * 65536.0 / 360.0;

        public FsLongitude(double decimalDegrees)
        {
            DecimalDegrees = decimalDegrees;
        }

        /// <summary>
        /// isDecimalDegrees false reads the value as FSUIPC units.
        /// </summary>
        public FsLongitude(double value, bool isDecimalDegrees)
        {
            DecimalDegrees = isDecimalDegrees ? value : value / UnitsPerDegree;
        }

        public double DecimalDegrees { get; }

        public override string ToString() => DecimalDegrees.ToString("F6");
    }

    public struct FsLatLonPoint
    {
        internal const double EarthRadiusMetres = 6371008.8;
        internal const double MetresPerFoot = 0.3048;
        private const double MetresPerNauticalMile = 1852.0;

        public FsLatLonPoint(double latitude, double longitude)
            : this(new FsLatitude(latitude), new FsLongitude(longitude))
        {
        }

        public FsLatLonPoint(FsLatitude latitude, FsLongitude longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public FsLatitude Latitude { get; }

        public FsLongitude Longitude { get; }

        public double DistanceFromInMetres(FsLatLonPoint other)
        {
            var lat1 = ToRadians(Latitude.DecimalDegrees);
            var lat2 = ToRadians(other.Latitude.DecimalDegrees);
            var dLat = lat2 - lat1;
            var dLon = ToRadians(other.Longitude.DecimalDegrees - Longitude.DecimalDegrees);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EarthRadiusMetres * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        public double DistanceFromInFeet(FsLatLonPoint other) => DistanceFromInMetres(other) / MetresPerFoot;

        public double DistanceFromInNauticalMiles(FsLatLonPoint other) =>
            DistanceFromInMetres(other) / MetresPerNauticalMile;

        /// <summary>
        /// Initial true bearing to the other point, 0 to 360 degrees.
        /// </summary>
        public double BearingTo(FsLatLonPoint other)
        {
            var lat1 = ToRadians(Latitude.DecimalDegrees);
            var lat2 = ToRadians(other.Latitude.DecimalDegrees);
            var dLon = ToRadians(other.Longitude.DecimalDegrees - Longitude.DecimalDegrees);
            var y = Math.Sin(dLon) * Math.Cos(lat2);
            var x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
            return (ToDegrees(Math.Atan2(y, x)) + 360) % 360;
        }

        /// <summary>
        /// The point reached from here along the true bearing after the distance.
        /// </summary>
        public FsLatLonPoint OffsetByMetres(double bearingTrue, double metres)
        {
            var delta = metres / EarthRadiusMetres;
            var bearing = ToRadians(bearingTrue);
            var lat1 = ToRadians(Latitude.DecimalDegrees);
            var lon1 = ToRadians(Longitude.DecimalDegrees);
            var lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(delta) +
                                 Math.Cos(lat1) * Math.Sin(delta) * Math.Cos(bearing));
            var lon2 = lon1 + Math.Atan2(Math.Sin(bearing) * Math.Sin(delta) * Math.Cos(lat1),
                                         Math.Cos(delta) - Math.Sin(lat1) * Math.Sin(lat2));
            var lon = (ToDegrees(lon2) + 540) % 360 - 180;
            return new FsLatLonPoint(ToDegrees(lat2), lon);
        }

        public FsLatLonPoint OffsetByFeet(double bearingTrue, double feet) =>
            OffsetByMetres(bearingTrue, feet * MetresPerFoot);

        public override string ToString() => $"{Latitude}, {Longitude}";

        /// <summary>
        /// East and north metres of this point from the origin, on a plane tangent at the origin.
        /// </summary>
        internal (double X, double Y) ToLocal(FsLatLonPoint origin)
        {
            var x = ToRadians(Longitude.DecimalDegrees - origin.Longitude.DecimalDegrees) *
                    Math.Cos(ToRadians(origin.Latitude.DecimalDegrees)) * EarthRadiusMetres;
            var y = ToRadians(Latitude.DecimalDegrees - origin.Latitude.DecimalDegrees) * EarthRadiusMetres;
            return (x, y);
        }

        internal static FsLatLonPoint FromLocal(FsLatLonPoint origin, double x, double y)
        {
            var lat = origin.Latitude.DecimalDegrees + ToDegrees(y / EarthRadiusMetres);
            var lon = origin.Longitude.DecimalDegrees +
                      ToDegrees(x / (EarthRadiusMetres * Math.Cos(ToRadians(origin.Latitude.DecimalDegrees))));
            return new FsLatLonPoint(lat, lon);
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        private static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
    }

    public class FsLatLonQuadrilateral
    {
        public FsLatLonQuadrilateral(FsLatLonPoint ne, FsLatLonPoint nw, FsLatLonPoint se, FsLatLonPoint sw)
        {
            NE = ne;
            NW = nw;
            SE = se;
            SW = sw;
        }

        public FsLatLonPoint NE { get; }
        public FsLatLonPoint NW { get; }
        public FsLatLonPoint SE { get; }
        public FsLatLonPoint SW { get; }

        /// <summary>
        /// The runway's rectangle: from the start along the true heading for its length, half its
        /// width to each side. "North" is the far end, "east" the right-hand side.
        /// </summary>
        public static FsLatLonQuadrilateral ForRunway(FsLatLonPoint start, double headingTrue, double widthFeet,
            double lengthFeet)
        {
            var end = start.OffsetByFeet(headingTrue, lengthFeet);
            var right = headingTrue + 90;
            var left = headingTrue - 90;
            return new FsLatLonQuadrilateral(
                end.OffsetByFeet(right, widthFeet / 2), end.OffsetByFeet(left, widthFeet / 2),
                start.OffsetByFeet(right, widthFeet / 2), start.OffsetByFeet(left, widthFeet / 2));
        }

        /// <summary>
        /// True when the point lies inside the four corners (edges included).
        /// </summary>
        public bool ContainsPoint(FsLatLonPoint point)
        {
            var corners = new[] { NE.ToLocal(point), NW.ToLocal(point), SW.ToLocal(point), SE.ToLocal(point) };
            bool hasPositive = false, hasNegative = false;
            for (var i = 0; i < corners.Length; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % corners.Length];
                // Cross product of the edge with the vector to the point (the origin here).
                var cross = (b.X - a.X) * (0 - a.Y) - (b.Y - a.Y) * (0 - a.X);
                hasPositive |= cross > 0;
                hasNegative |= cross < 0;
            }

            return !(hasPositive && hasNegative);
        }
    }

    public class FsLatLonCircle
    {
        public FsLatLonCircle(FsLatLonPoint centre, double radiusMetres)
        {
            Centre = centre;
            RadiusMetres = radiusMetres;
        }

        public FsLatLonPoint Centre { get; }

        public double RadiusMetres { get; }

        public double RadiusFeet => RadiusMetres / FsLatLonPoint.MetresPerFoot;

        public static FsLatLonCircle FromMetres(FsLatLonPoint centre, double radiusMetres) =>
            new FsLatLonCircle(centre, radiusMetres);

        public static FsLatLonCircle FromFeet(FsLatLonPoint centre, double radiusFeet) =>
            new FsLatLonCircle(centre, radiusFeet * FsLatLonPoint.MetresPerFoot);
    }

    public class FsLatLonLineSegment
    {
        public FsLatLonLineSegment(FsLatLonPoint start, FsLatLonPoint end)
        {
            Start = start;
            End = end;
        }

        public FsLatLonPoint Start { get; }

        public FsLatLonPoint End { get; }

        /// <summary>
        /// Where the two segments cross, or null when they do not.
        /// </summary>
        public FsLatLonPoint? GetIntersection(FsLatLonLineSegment other)
        {
            var origin = Start;
            var p = Start.ToLocal(origin);
            var r = End.ToLocal(origin);
            var q = other.Start.ToLocal(origin);
            var s = other.End.ToLocal(origin);
            double rx = r.X - p.X, ry = r.Y - p.Y, sx = s.X - q.X, sy = s.Y - q.Y;
            var denominator = rx * sy - ry * sx;
            if (Math.Abs(denominator) < 1e-9)
            {
                return null;
            }

            var t = ((q.X - p.X) * sy - (q.Y - p.Y) * sx) / denominator;
            var u = ((q.X - p.X) * ry - (q.Y - p.Y) * rx) / denominator;
            if (t < 0 || t > 1 || u < 0 || u > 1)
            {
                return null;
            }

            return FsLatLonPoint.FromLocal(origin, p.X + t * rx, p.Y + t * ry);
        }
    }
}
