using System;
using System.Collections.Generic;
using Mapsui.Geometries;
using Mapsui.Projection;

namespace Acars.Views.Controls.Map;

public static class MapUtils
{
    public static List<Point> NormalizePoints(List<Point> points)
    {
        var res = new List<Point>(points.Count);

        foreach  (var point in points)
        {
            res.Add(MercatorToWg84(point));
        }

        return res;
    }

    /// <summary>
    /// Offset a range of points when crossing IDL (Fix missing part).
    /// </summary>
    public static IGeometry SplitLineForIdl(List<Point> points)
    {
        // Crossings are found on lon/lat points, and the pieces are cut from the same list, so the
        // border points are computed in degrees.
        List<Point> normalizedPoints = NormalizePoints(points);

        var crossingIndex = CrossingPoints(normalizedPoints);

        if ( crossingIndex == null || crossingIndex.Count == 0 || normalizedPoints.Count <= 1 )
            return LatLonPointsToLineString(normalizedPoints);


        // Cut points into pieces of splitted/not splitted lines
        var partialPoints = new List<List<Point>>();

        // Fist part of the line
        var part = normalizedPoints.GetRange(0,crossingIndex[0] + 1);
        // Each crossing index is the last point before the jump, so every piece ends at a
        // crossing.
        if ( part.Count != 0 ) partialPoints.Add(part);

        // Case of multiple cross
        for (var i = 1; i < crossingIndex.Count ; i++)
        {
            part = normalizedPoints.GetRange(crossingIndex[i-1] + 1, crossingIndex[i] - crossingIndex[i-1]);
            if ( part.Count != 0 ) partialPoints.Add(part);
        }

        // Is there a part of the line after the last crossing
        var lastIndex = crossingIndex[^1];
        // Example: with 5 points and a crossing at index 2, the tail is points 3 and 4 (len = 2).
        if (lastIndex + 1 < points.Count)
        {
            var len = points.Count - 1 - lastIndex;
            if ( len > 0)
            {
                part = normalizedPoints.GetRange(lastIndex + 1, len);
                if ( part.Count != 0 ) partialPoints.Add(part);
            }
        }

        // Complete missing parts by interpolating 'border' points
        for (var i = 1; i < partialPoints.Count; i++)
        {
            var lastA = partialPoints[i-1];
            var refA = lastA[^1];

            var refB = partialPoints[i][0];
            var borderY = AntiMeridianIntersect(refA.ToDoubleArray(), refB.ToDoubleArray());

            lastA.Add(new Point(180 * Math.Sign(refA.X), borderY));
            partialPoints[i].Insert(0, new Point(180 * Math.Sign(refB.X), borderY));
        }
        
        // Create Geometry from line pieces
        var geometry = new MultiLineString();
        foreach (var p in partialPoints)
        {
            geometry.LineStrings.Add(LatLonPointsToLineString(p));
        }
        
        return geometry;
    }

    /// <summary>
    /// Only the longitude range is checked; anything outside ±180 is treated as Mercator metres.
    /// </summary>
    public static bool IsPointWg84(double x, double y)
    {
        if (x is > 180 or < -180) return false;
        return true;
    }

    public static Point Wg84PointToMercator(Point point)
    {
        return SphericalMercator.FromLonLat(point.X, point.Y);
    }

    public static Point MercatorToWg84(Point point)
    {
        // Points already in degrees are returned unchanged, so mixed input converts correctly.
        if ( IsPointWg84(point.X, point.Y)) return point;
        return SphericalMercator.ToLonLat(point.X, point.Y);
    }

    /// <summary>
    /// Convert a list of points from WG84 to Mercator and make a line string.
    /// </summary>
    /// <param name="points">List of points from WG84</param>
    /// <returns>LineString of Cartesian points (metres)</returns>
    public static LineString LatLonPointsToLineString(List<Point> points)
    {
        var refinedPoints = new List<Point>(points.Count);

        foreach (var point in points)
        {
            if (IsPointWg84(point.X,point.Y))
            {
                refinedPoints.Add(SphericalMercator.FromLonLat(point.X, point.Y));
            }
            else
            {
                refinedPoints.Add(point);
            }
        }
        
        return new LineString(refinedPoints);
    }

    /// <summary>
    /// Coerce the longitude so it will be guaranteed to fall between -180 and 180.
    /// </summary>
    /// <returns>The Longitude.</returns>
    public static double BringLonWithinBounds(double lon)
    {
        // Example: 540 becomes 180 and -190 becomes 170.
        var result = lon;
        while (result > 180) { result -= 360; }
        while (result < -180) { result += 360; }
        return result;
    }

    /// <summary>
    /// Tests to see if the two coordinates are likely to cross the antimeridian.
    /// And not just that those two points have different signs.
    /// </summary>
    public static bool StraddlesAntimeridian(double lonARaw, double lonBRaw)
    {
        // A gap of at least 360 degrees counts as a crossing no matter the signs.
        if (lonARaw-lonBRaw >= 360 || lonARaw-lonBRaw <= -360) return true;

        var lonA = BringLonWithinBounds(lonARaw);
        var lonB = BringLonWithinBounds(lonBRaw);

        if (Math.Sign(lonA) == Math.Sign(lonB)) return false;
        // Example: lonA = 170 and lonB = -175 cross, because -175 < -10; lonA = 10 and lonB = -20
        // do not.
        if (lonA > 0) return (lonB < -(180 - lonA));
        return (lonB > (lonA - 180) + 360);
    }

    /// <summary>
    /// Find out at which position a crossing occurs
    /// </summary>
    /// <param name="points">Points with lat, lon</param>
    public static List<int> CrossingPoints(IList<Point> points)
    {
        var res = new List<int>();

        for (var i = 1; i < points.Count; i++)
        {

            var lonA = points[i-1].X;
            var lonB = points[i].X;
            if ( StraddlesAntimeridian(lonA, lonB))
            {
                res.Add(i-1);
            }
        }
        
        return res;
    }

    /// <summary>
    /// Coerce a longitude to be positive.
    /// </summary>
    /// <returns>A always positive Longitude</returns>
    public static double MakeLonPositive(double lon)
    {
        // Negative values are raised by 360 until they are non-negative, e.g. -190 becomes 170.
        if (lon >= 0) return lon;

        return MakeLonPositive(lon + 360);
    }

    /// <summary>
    /// Calculate the latitude at which two points on the same side of the antimeridian
    /// would intersect with it.
    /// </summary>
    /// <returns>A Double.</returns>
    public static double AntiMeridianIntersect(double[] pointA, double[] pointB)
    {
        var lonA = MakeLonPositive(pointA[0]);
        var lonB = MakeLonPositive(pointB[0]);

        // Linear interpolation on 0–360 longitudes. Example: (170, 10) to (190, 20) gives 15 at
        // 180.
        return (((pointB[1] - pointA[1]) / (lonB - lonA)) * (180 - lonA)) + pointA[1];
    }
}
