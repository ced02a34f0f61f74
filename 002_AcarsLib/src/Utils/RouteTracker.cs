/*
 * Records a flown route as a list of coordinates and sums the distances between consecutive points
 * in metres. Each Add appends a point and adds its distance from the previous point, and
 * DistanceNm converts the running total.
 */
using System.Collections.Generic;
using System.Linq;
using GeoCoordinatePortable;
using NLog;
using UnitsNet;

namespace AcarsLib.Utils
{
    public class RouteTracker
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        public double Distance { get; set; }
        public double DistanceNm
        {
            // Distance is held in metres, so 1852 gives 1 NM.
            get { return Length.From(Distance, UnitsNet.Units.LengthUnit.Meter).NauticalMiles; }
        }
        public List<GeoCoordinate> Coords { get; set; }
        /// <summary>
        /// This is the previous point, used as the start of the next distance leg.
        /// </summary>
        protected GeoCoordinate LastCoords { get; set; }

        public RouteTracker()
        {
            Coords = new ThreadSafeList<GeoCoordinate>();
        }

        /// <summary>
        ///     Adds a waypoint to the list of coordinates and counts its distance from the last known position.
        /// </summary>
        public void Add(double lat, double lon)
        {
            var newPos = new GeoCoordinate(lat, lon);
            Add(newPos);
        }
        public void Add(GeoCoordinate coords)
        {
            if (LastCoords != null)
            {
                // A point equal to the previous one is dropped, so a stationary aircraft adds
                // neither a point nor any distance.
                if (LastCoords == coords)
                {
                    return;
                }
            }
            else if (Coords.Count > 0)
            {
                // If Coords was filled or replaced from outside, the previous point is taken from
                // its last entry.
                LastCoords = Coords.Last();
            }
            Coords.Add(coords);
            if (LastCoords != null)
            {
                // GeoCoordinate distance is in metres. The very first point contributes nothing.
                var dist = coords.GetDistanceTo(LastCoords);
                Distance += dist;
            }
            LastCoords = coords;
        }
    }
}
