/*
 * An axis-aligned latitude/longitude rectangle in degrees, where latitude grows upward so the
 * upper edge sits above the lower edge. Boxes are built from corner values, corner points, a
 * corner plus extents, or a copy. They can be grown point by point, shifted, and tested against
 * points and other boxes. All comparisons are plain numeric comparisons on the four edges.
 */
using System;

namespace AcarsLib.SimObjects.BglReader.Utils
{
    public class BoundBox
    {
        #region public properties
        /// <summary>
        /// The upper left latitude of the BoundingBox.
        /// </summary>
        public double UpperLatitude { get; set; }

        /// <summary>
        /// The lower right latitude of the BoundingBox.
        /// </summary>
        public double LowerLatitude { get; set; }

        /// <summary>
        /// The upper left longitude of the BoundingBox.
        /// </summary>
        public double LeftLongitude { get; set; }

        /// <summary>
        /// The lower right longitude of the BoundingBox.
        /// </summary>
        public double RightLongitude { get; set; }

        /// <summary>
        /// Starts as an inverted empty box (Width -360, Height -180), so the first Update call sets
        /// all four edges to that point and later calls widen from there.
        /// </summary>
        public BoundBox()
        {
            UpperLatitude = -90;
            LowerLatitude = 90;
            LeftLongitude = 180;
            RightLongitude = -180;
        }

        /// <summary>
        /// Latitude delta is subtracted because the given latitude is the top edge; e.g. (10, 50,
        /// 2, 1) gives right 12 and lower 49.
        /// </summary>
        public BoundBox( double leftLongitude, double upperLatitude, double deltaLongitude, double deltaLatitude )
        {
            LeftLongitude = leftLongitude;
            UpperLatitude = upperLatitude;
            LowerLatitude = upperLatitude - deltaLatitude;
            RightLongitude = leftLongitude + deltaLongitude;
        }

        public BoundBox( Coordinates upperLeft, double deltaLongitude, double deltaLatitude )
        {
            LeftLongitude = upperLeft.LongitudeDeg;
            UpperLatitude = upperLeft.LatitudeDeg;
            LowerLatitude = upperLeft.LatitudeDeg - deltaLatitude;
            RightLongitude = upperLeft.LongitudeDeg + deltaLongitude;
        }

        /// <summary>
        /// Corners are stored as given with no reordering, so swapped corners yield negative Width
        /// or Height.
        /// </summary>
        public BoundBox( Coordinates upperLeft, Coordinates lowerRight )
        {
            LeftLongitude = upperLeft.LongitudeDeg;
            UpperLatitude = upperLeft.LatitudeDeg;
            LowerLatitude = lowerRight.LatitudeDeg;
            RightLongitude = lowerRight.LongitudeDeg;
        }

        public BoundBox( BoundBox src )
        {
            UpperLatitude = src.UpperLatitude;
            LowerLatitude = src.LowerLatitude;
            LeftLongitude = src.LeftLongitude;
            RightLongitude = src.RightLongitude;
        }

        public double Width
        {
            get { return RightLongitude - LeftLongitude; }
        }

        public double Height
        {
            get { return UpperLatitude - LowerLatitude; }
        }

        /// <summary>
        /// The getter builds a new Coordinates each time, so changing the returned object does not
        /// move the box; assign it back to apply changes.
        /// </summary>
        public Coordinates UpperLeft
        {
            get { return new Coordinates() { LatitudeDeg = UpperLatitude, LongitudeDeg = LeftLongitude }; }
            set
            {
                LeftLongitude = value.LongitudeDeg;
                UpperLatitude = value.LatitudeDeg;
            }
        }

        public Coordinates LowerRight
        {
            get { return new Coordinates() { LatitudeDeg = LowerLatitude, LongitudeDeg = RightLongitude }; }
            set
            {
                RightLongitude = value.LongitudeDeg;
                LowerLatitude = value.LatitudeDeg;
            }
        }

        #endregion

        /// <summary>
        /// Strict comparisons mean boxes that only share an edge are not disjoint; the result is
        /// always the inverse of b1.IntersectsWith(b2).
        /// </summary>
        public static bool AreBoxesDisjoint( BoundBox b1, BoundBox b2 )
        {
            return b1.RightLongitude < b2.LeftLongitude ||
                b1.LeftLongitude > b2.RightLongitude ||
                b1.LowerLatitude > b2.UpperLatitude ||
                b1.UpperLatitude < b2.LowerLatitude;
        }

        public bool Contains( Coordinates coord )
        {
            return Contains( coord.LongitudeDeg, coord.LatitudeDeg );
        }

        /// <summary>
        /// Inclusive on all four edges, so points on the border count as contained.
        /// </summary>
        public bool Contains( double longitude, double latitude )
        {
            return LeftLongitude <= longitude && 
                longitude <= RightLongitude && 
                UpperLatitude >= latitude &&
                LowerLatitude <= latitude;
        }

        /// <summary>
        /// Inclusive comparisons: a box equal to this one counts as inside.
        /// </summary>
        public bool IsBoxInside( BoundBox b )
        {
            return b.RightLongitude <= RightLongitude &&
                b.LeftLongitude >= LeftLongitude &&
                b.LowerLatitude >= LowerLatitude &&
                b.UpperLatitude <= UpperLatitude;
        }

        /// <summary>
        /// Only ever grows the box to include the point, never shrinks it.
        /// </summary>
        public void Update( Coordinates coord )
        {
            UpperLatitude = Math.Max( UpperLatitude, coord.LatitudeDeg );
            LowerLatitude = Math.Min( LowerLatitude, coord.LatitudeDeg );
            LeftLongitude = Math.Min( LeftLongitude, coord.LongitudeDeg );
            RightLongitude = Math.Max( RightLongitude, coord.LongitudeDeg );
        }

        /// <summary>
        /// Both edges on each axis move together, so Width and Height stay the same.
        /// </summary>
        public void Offset( double deltaLongitude, double deltaLatitude )
        {
            LeftLongitude += deltaLongitude;
            RightLongitude += deltaLongitude;
            UpperLatitude += deltaLatitude;
            LowerLatitude += deltaLatitude;
        }

        public bool IntersectsWith( BoundBox rect )
        {
            return ( rect.LeftLongitude <= RightLongitude ) &&
                   ( rect.RightLongitude >= LeftLongitude ) &&
                   ( rect.LowerLatitude <= UpperLatitude ) &&
                   ( rect.UpperLatitude >= LowerLatitude );
        }
    }
}
