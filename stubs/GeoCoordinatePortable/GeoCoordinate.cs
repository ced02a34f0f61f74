// Stand-in for GeoCoordinatePortable's GeoCoordinate (the package is not served here): a point with
// value equality and the great-circle distance in metres.
using System;

namespace GeoCoordinatePortable
{
    public class GeoCoordinate : IEquatable<GeoCoordinate>
    {
        private const double EarthRadiusMetres = 6376500.0;

        /// <summary>
        /// This stub does no range check. The library throws ArgumentOutOfRangeException for a
        /// latitude outside -90..90 or a longitude outside -180..180.
        /// </summary>
        public GeoCoordinate(double latitude, double longitude, double altitude = 0.0)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Altitude { get; set; }

        public double GetDistanceTo(GeoCoordinate other)
        {
            var lat1 = Latitude * Math.PI / 180.0;
            var lat2 = other.Latitude * Math.PI / 180.0;
            var dLat = lat2 - lat1;
            var dLon = (other.Longitude - Longitude) * Math.PI / 180.0;
            var a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
            return EarthRadiusMetres * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        public bool Equals(GeoCoordinate other) =>
            other is not null && Latitude == other.Latitude && Longitude == other.Longitude;

        public override bool Equals(object obj) => Equals(obj as GeoCoordinate);

        public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);

        public static bool operator ==(GeoCoordinate left, GeoCoordinate right) =>
            left is null ? right is null : left.Equals(right);

        public static bool operator !=(GeoCoordinate left, GeoCoordinate right) => !(left == right);

        public override string ToString() => $"{Latitude}, {Longitude}";
    }
}
