using AcarsLib.Enums.Extensions;
using FSUIPC;
using GeoCoordinatePortable;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AcarsLib.SimObjects
{
    /// <summary>
    /// Represents a Runway sim object with calculation properties and info/status
    /// </summary>
    public class FsRunway
	{
        /// <summary>
        /// Database ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The runways identifier
        /// </summary>
        public FsRunwayID RunwayID { get; set; }

        /// <summary>
        /// The airport ICAO the runway is located at
        /// </summary>
        public string ICAO { get; set; }

        /// <summary>
        /// The runway length in feet
        /// </summary>
        public double LengthFeet { get; set; }

        /// <summary>
        /// The runway length in metres
        /// </summary>
        [BsonIgnore]
        public double LengthMetres => LengthFeet / 3.28084;

        /// <summary>
        /// The runway width in feet
        /// </summary>
        public double WidthFeet { get; set; }

        /// <summary>
        /// The runway width in metres
        /// </summary>
        [BsonIgnore]
        public double WidthMetres => WidthFeet / 3.28084;

        /// <summary>
        /// Sim magnetic variation
        /// </summary>
        public double MagVar { get; set; }

        /// <summary>
        /// Runway heading, magnetic
        /// </summary>
        public double HeadingMagnetic { get; set; }

        /// <summary>
        /// Runway heading, true
        /// </summary>
        [BsonIgnore]
        public double HeadingTrue => System.Math.Round(HeadingMagnetic + MagVar, 2);

        /// <summary>
        /// The surface type of the runway
        /// </summary>
        public FsSurface Surface { get; set; }

        /// <summary>
        /// The ILS Properties of the runway
        /// </summary>
        [BsonIgnore]
		public FsILSInfo ILSInfo { get; set; }

        /// <summary>
        /// The actual place on the runway you start your take-off run from. This is used on long runways which display different parts of the runway to be used for runway take-off or landing. Normally may be 500-2,000 feet down the physical runway.
        /// </summary>
        public FsLatLonPoint ThresholdLocation { get; set; }

        /// <summary>
        /// The offset of the runway threshold (start of usable runway, start of touchdown marker, etc) from the start of the physical runway, in feet
        /// </summary>
        public double ThresholdOffsetFeet { get; set; }

        /// <summary>
        /// The offset of the runway threshold (start of usable runway, start of touchdown marker, etc) from the start of the physical runway, in metres
        /// </summary>
        [BsonIgnore]
        public double ThresholdOffsetMetres => System.Math.Round(ThresholdOffsetFeet / 3.28084, 2);

        /// <summary>
        /// The actual starting place of the physical runway
        /// </summary>
        public FsLatLonPoint StartLocation { get; set; }

        /// <summary>
        /// The center of the runway
        /// </summary>
        [BsonIgnore]
        public FsLatLonPoint RunwayCenter => StartLocation.OffsetByFeet(HeadingTrue, LengthFeet / 2.0);

		/// <summary>
		/// The end of the physical runway
		/// </summary>
		[BsonIgnore]
        public FsLatLonPoint EndLocation => StartLocation.OffsetByFeet(HeadingTrue, LengthFeet);

        /// <summary>
        /// Is the runway closed for landing?
        /// </summary>
        [BsonIgnore]
        public bool ClosedForLanding { get; set; }

        /// <summary>
        /// Is the runway closed for take-off?
        /// </summary>
        [BsonIgnore]
        public bool ClosedForTakeoff { get; set; }

        /// <summary>
        /// The associated runway pattern info (if any) helping you to fly the correct direction, along with the pattern altitude
        /// </summary>
        [BsonIgnore]
        public FsRunwayPatternInfo PatternInfo { get; set; }

        /// <summary>
        /// The bounds of the runway
        /// </summary>
        public FsLatLonQuadrilateral Bounds { get; set; }
        /// <summary>
        /// Cached corner array for GeoBounds; built on first read and never rebuilt, so changing
        /// Bounds afterwards leaves GeoBounds stale.
        /// </summary>
        private GeoCoordinate[] _geoBounds { get; set; }
        [BsonIgnore]
        public GeoCoordinate[] GeoBounds
        {
            get
            {
                // Returns the cached array as is, so a caller that edits an element changes it for
                // every later reader.
                if (_geoBounds != null) return _geoBounds;
                // Corners go NW, NE, SE, SW, one consistent winding round the quadrilateral; keep
                // this order for anything treating the array as a polygon.
                _geoBounds = new GeoCoordinate[]
                {
                    new GeoCoordinate(Bounds.NW.Latitude.DecimalDegrees, Bounds.NW.Longitude.DecimalDegrees),
                    new GeoCoordinate(Bounds.NE.Latitude.DecimalDegrees, Bounds.NE.Longitude.DecimalDegrees),
                    new GeoCoordinate(Bounds.SE.Latitude.DecimalDegrees, Bounds.SE.Longitude.DecimalDegrees),
                    new GeoCoordinate(Bounds.SW.Latitude.DecimalDegrees, Bounds.SW.Longitude.DecimalDegrees),
                };
                return _geoBounds;
            }
        }

        /// <summary>
        /// Distance from where the players aircraft is
        /// </summary>
        [BsonIgnore]
        public double DistanceNauticalMiles => DistanceMetres / 1852.0;

        /// <summary>
        /// Distance from where the players aircraft is
        /// </summary>
        [BsonIgnore]
        public double DistanceFeet => DistanceMetres * 3.28084;

        /// <summary>
        /// Distance from where the players aircraft is
        /// </summary>
        [BsonIgnore]
        public double DistanceMetres { get; set; }

        /// <summary>
        /// Bearing from players aircraft, to runway, true
        /// </summary>
        [BsonIgnore]
        public double BearingToTrue { get; set; }

        /// <summary>
        /// Bearing from players aircraft, to runway, magnetic
        /// </summary>
        [BsonIgnore]
        public double BearingToMagnetic { get; set; }

        /// <summary>
        /// Is the player on the runway?
        /// </summary>
        [BsonIgnore]
        public bool IsPlayerOnRunway { get; set; }

        /// <summary>
        /// Is the player facing, or requesting to take-off or land on this runway?
        /// </summary>
        [BsonIgnore]
        public bool IsPlayerFacingRunwayDirection { get; set; }

        /// <summary>
        /// Tells us if the player is approaching this runway to land
        /// </summary>
        [BsonIgnore]
        public bool ApproachingRunway { get; set; }

        /// <summary>
        /// Distance the player is from this runway in metres
        /// </summary>
        [BsonIgnore]
        public double ApproachingRunwayDistance { get; set; }

        /// <summary>
        /// The runway bounds as a GeoJson string for use in webpages
        /// </summary>
        [BsonIgnore]
        public string GeoJsonBounds =>
            string.Format(CultureInfo.InvariantCulture, "[{0}, {1}],", Bounds.NW.Longitude.DecimalDegrees, Bounds.NW.Latitude.DecimalDegrees) +
            string.Format(CultureInfo.InvariantCulture, "[{0}, {1}],", Bounds.NE.Longitude.DecimalDegrees, Bounds.NE.Latitude.DecimalDegrees) +
            string.Format(CultureInfo.InvariantCulture, "[{0}, {1}],", Bounds.SE.Longitude.DecimalDegrees, Bounds.SE.Latitude.DecimalDegrees) +
            string.Format(CultureInfo.InvariantCulture, "[{0}, {1}],", Bounds.SW.Longitude.DecimalDegrees, Bounds.SW.Latitude.DecimalDegrees) +
            string.Format(CultureInfo.InvariantCulture, "[{0}, {1}]",  Bounds.NW.Longitude.DecimalDegrees, Bounds.NW.Latitude.DecimalDegrees);

        // You may think this is SO super slow compared to var x^2...
        // Read here: http://www.codeproject.com/Articles/5859/Fastest-Power-Function-for-C
        // In case you dont want to read, x*x is pretty much the same speed on standard floats
        // We're using doubles (for accuracy) and those function calls do add some overhead
        // when you've got thousands and thousands of iterations. As such, this is pretty darn fast
        // AND pretty darn accurate :)
        private static double Sq(double num)
        {
            return num * num;
        }

        /// <summary>
        /// The distance of the player from the runway center line in feet
        /// </summary>
        /// <param name="playerPosition"></param>
        /// <returns></returns>
        public double GetDistanceFromCenterLine(FsLatLonPoint playerPosition)
        {
            // a, b and c are the three sides of the triangle player, runway centre and runway
            // start; c is the known side along the centre line.
            double a = playerPosition.DistanceFromInFeet(RunwayCenter);
            double b = StartLocation.DistanceFromInFeet(playerPosition);
            double c = LengthFeet / 2.0;

            // Sorry, this is just undecipherable. Something about cosine? Wtf no idea. but works on the runway geometry there is :/
            double top = (-1 * Sq(a)) + Sq(b) + Sq(c);
            double bot = 2 * c;
            double dist = System.Math.Sqrt(Sq(b) - Sq(top / bot));

            // Rounding can push b² slightly below projection², making Sqrt return NaN when the
            // player sits on the line; that case is reported as 0.
            if (double.IsNaN(dist)) return 0.0;
            return dist;
        }

        /// <summary>
        /// The distance of the player from the runway center line in feet
        /// </summary>
        /// <param name="playerPosition"></param>
        /// <returns></returns>
        public double GetDistanceFromCenterLineMethod2(FsLatLonPoint playerPosition)
        {
            double a = playerPosition.DistanceFromInFeet(RunwayCenter);                 // Distance from centre of runway to player, in feet
            double b = LengthFeet / 2.0;                                                // Half the runway length, in feet
            double c = StartLocation.DistanceFromInFeet(playerPosition);                // The distance from the start of the runway, to the player in feet

            // Heron's formula gives the triangle area; height = 2·area / base, and with base b
            // this is 0.5·sqrt(...)/b... the 0.5 here times the four-factor root equals 2·area.
            // Example: sides 300, 400, 500 give root 240000, so 0.5·240000/400 = 300 ft. Returns
            // NaN when rounding makes a product negative, and divides by zero when LengthFeet is
            // 0.
            return (0.5 * System.Math.Sqrt((a + b + c) * (-1*a+b+c) * (a + -1*b + c) * (a + b + -1*c))) / b;
        }

        /// <summary>
        /// The distance of the player from the runway center line in feet
        /// </summary>
        /// <param name="playerPosition"></param>
        /// <returns></returns>
        public double GetDistanceFromCenterLineUsingFsLatLon(FsLatLonPoint playerPosition)
        {
            FsLatLonLineSegment runwayCenterLineSeg = new FsLatLonLineSegment(StartLocation, EndLocation);
            double cbearing = StartLocation.BearingTo(EndLocation);
            // Two bearings square to the runway, wrapped back into 0..360, so a 2000 ft segment
            // through the player crosses the centre line.
            double parallelToRwyB = cbearing + 90;
            if (parallelToRwyB > 360) parallelToRwyB -= 360;
            double parallelToRwyC = cbearing - 90;
            if (parallelToRwyC < 0) parallelToRwyC += 360;

            // The crossing segment reaches only 1000 ft each side of the player, so a player
            // farther than that from the centre line may give no intersection.
            FsLatLonLineSegment playerParallelToRunway = new FsLatLonLineSegment(playerPosition.OffsetByFeet(parallelToRwyB, 1000), playerPosition.OffsetByFeet(parallelToRwyC, 1000));

            var intersection = playerParallelToRunway.GetIntersection(runwayCenterLineSeg);

            // With no intersection (the player beyond a runway end or over 1000 ft off the line),
            // the distance comes from the triangle method, which measures to the extended line.
            return intersection.HasValue ? playerPosition.DistanceFromInFeet(intersection.Value) : GetDistanceFromCenterLine(playerPosition);
        }

        /// <summary>
        /// Is this runway equal to another runway?
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is FsRunway)) return false;
            FsRunway otherRunway = (FsRunway)obj;
            // Runways are equal when ICAO and RunwayID match; Id, size and position are ignored.
            if (ICAO == otherRunway.ICAO) return RunwayID.Equals(otherRunway.RunwayID);
            return false;
        }

        /// <summary>
        /// Spits out the runway heading, :-)
        /// </summary>
        public override string ToString()
        {
            return RunwayID.ToString();
        }
    }

    /// <summary>
    /// List of runway airport objects
    /// </summary>
    public class FsRunwayCollection : List<FsRunway>
    {
        /// <summary>
        /// Looksup a runway based on the display string
        /// </summary>
        public FsRunway this[string RunwayID]
        {
            get
            {
                // Matches on the display string, so "5" will not find runway "05"; returns null
                // when nothing matches.
                return Find(r => r.RunwayID.ToString() == RunwayID);
            }
        }

        /// <summary>
        /// Gets a runway based on an ID
        /// </summary>
        public FsRunway this[FsRunwayID RunwayID]
        {
            get
            {
                return Find(r => r.RunwayID.ToString() == RunwayID.ToString());
            }
        }

        /// <summary>
        /// gets the runway the player is nearest to, and facing towards (if any)
        /// </summary>
        public FsRunway GetPlayerApproachingRunway()
        {
            List<FsRunway> close = FindAll(r => r.ApproachingRunway);
            if (close.Count == 0) return null;
            if (close.Count == 1) return close[0];

            FsRunway minRunway = close[0];
            // The filter is evaluated lazily against the current minRunway, so each step only
            // accepts a runway closer than the one kept so far, leaving the nearest; a tie keeps
            // the earlier one in the list.
            foreach (FsRunway runway in close.Where(runway => runway.ApproachingRunwayDistance < minRunway.ApproachingRunwayDistance))
                minRunway = runway;
            return minRunway;
        }

        /// <summary>
        /// Gets the runway the player is closest to/currently on (if any)
        /// </summary>
        public FsRunway GetPlayerRunway()
        {
            // A runway counts when the player is on it or only facing its direction; the nearest
            // of these by DistanceMetres wins.
            List<FsRunway> close = FindAll(r => r.IsPlayerOnRunway || r.IsPlayerFacingRunwayDirection);
            switch (close.Count)
            {
                case 0:
                    return null;
                case 1:
                    return close[0];
            }

            FsRunway minRunway = close[0];
            foreach (FsRunway runway in close.Where(runway => runway.DistanceMetres < minRunway.DistanceMetres))
                minRunway = runway;
            return minRunway;
        }
    }

    /// <summary>
    /// Unique runway ID representing a runway (e.g. 01R)
    /// </summary>
    [Serializable]
    public struct FsRunwayID
    {
        /// <summary>
        /// Runway identifier number. This is the runway number, e.g. 36, or 05. Maximum value is 36.
        /// </summary>
        public byte Number;

        /// <summary>
        /// Runway identifier designator. This specifies a specific runway (left, right) or N/S/E/W, etc.
        /// </summary>
        public FSRunwayDesignator Designator;

        #region Helper Methods to generate a runway
        /// <summary>
        /// Generates a string runway ID depending on the Number and Designator combination. E.g. 05, 06, 27, 11R, 19L, etc. N, NE, E, SE, etc.
        /// </summary>
        public override string ToString()
        {
            String id = "";
            // Number 0 yields no numeric part, so the result is just the designator text.
            if (Number > 0)
            {
                switch (Number)
                {
                    // Values 37 to 44 are compass-point identifiers in eight 45° steps, not runway
                    // numbers.
                    case 37:
                        id = "N";
                        break;
                    case 38:
                        id = "NE";
                        break;
                    case 39:
                        id = "E";
                        break;
                    case 40:
                        id = "SE";
                        break;
                    case 41:
                        id = "S";
                        break;
                    case 42:
                        id = "SW";
                        break;
                    case 43:
                        id = "W";
                        break;
                    case 44:
                        id = "NW";
                        break;
                    default:
                        id = Number.ToString();
                        // Pads single digits so runway 5 prints as "05".
                        if (id.Length == 1) id = "0" + id;
                        break;
                }
            }
            id += Designator.Description();
            return id;
        }

        /// <summary>
        /// Gets the runway opposite to this one. E.g., if you have 15, it will return 33, on a standard runway (in other words, the reciprocal runway ID)
        /// </summary>
        [BsonIgnore]
        public FsRunwayID ReciprocalRunwayID
        {
            get
            {
                FsRunwayID reciprocal = new FsRunwayID();

                // Flip N to S
                switch (this.Number)
                {
                    // Compass points map to the one four steps round, e.g. N (37) to S (41) and NW
                    // (44) to SE (40).
                    case 37:
                        reciprocal.Number = 41;
                        break;
                    case 38:
                        reciprocal.Number = 42;
                        break;
                    case 39:
                        reciprocal.Number = 43;
                        break;
                    case 40:
                        reciprocal.Number = 44;
                        break;
                    case 41:
                        reciprocal.Number = 37;
                        break;
                    case 42:
                        reciprocal.Number = 38;
                        break;
                    case 43:
                        reciprocal.Number = 39;
                        break;
                    case 44:
                        reciprocal.Number = 40;
                        break;
                    default:
                        // Adds 18 within 1..36: 15 gives (32 % 36)+1 = 33, 36 gives (53 % 36)+1 =
                        // 18. Number 0 gives 18.
                        reciprocal.Number = (byte)((this.Number + 17) % 36 + 1);
                        break;
                }

                switch (this.Designator)
                {
                    // Left and right swap for the reciprocal end; every other designator is kept.
                    case FSRunwayDesignator.Left:
                        reciprocal.Designator = FSRunwayDesignator.Right;
                        break;
                    case FSRunwayDesignator.Right:
                        reciprocal.Designator = FSRunwayDesignator.Left;
                        break;
                    default:
                        reciprocal.Designator = this.Designator;
                        break;
                }
                return reciprocal;
            }
        }

        #endregion Helper Methods to generate a runway

        #region Overrides

        /// <summary>
        /// Check for equality
        /// </summary>
        public override bool Equals(object obj)
        {
            FsRunwayID itemIn;
            if (obj is FsRunwayID)
            {
                itemIn = (FsRunwayID)obj;
            }
            else
            {
                return false;
            }

            return (this.Number == itemIn.Number &&
                    this.Designator == itemIn.Designator);
        }

        /// <summary>
        /// Check equality of another runway
        /// </summary>
        public bool Equals(FsRunwayID other)
        {
            return Number == other.Number && Designator == other.Designator;
        }

        /// <summary>
        /// Gets the hashcode of the runway
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 spreads Number so it does not collide with the designator
                // bits; unchecked lets the product wrap instead of throwing.
                return (Number.GetHashCode() * 397) ^ (int)Designator;
            }
        }

        #endregion
    }

    /// <summary>
    /// Light info about a runway and its lsitings
    /// </summary>
    [Serializable]
    public class FsRunwayLightsInfo
    {
        /// <summary>
        /// APProach Lights at the runway
        /// </summary>
        public FsApproachLights Approach { get; set; }

        /// <summary>
        /// Edge Lights at the runway
        /// </summary>
        public FsLightBrightness Edge { get; set; }

        /// <summary>
        /// Centre Lights at the runway
        /// </summary>
        public FsLightBrightness Centre { get; set; }

        /// <summary>
        /// Are the centre lighs reds?
        /// </summary>
        public bool CentreRed { get; set; }

        /// <summary>
        /// Does the runway have end lights
        /// </summary>
        public bool HasEndLights { get; set; }

        /// <summary>
        /// Does the runway have REIL
        /// </summary>
        public bool HasREIL { get; set; }

        /// <summary>
        /// Does the runway have touchdown lights
        /// </summary>
        public bool HasTouchdownLights { get; set; }

        /// <summary>
        /// How many strobe lights does the runway have
        /// </summary>
        public int StrobeCount { get; set; }

        /// <summary>
        /// Info about the left VASI lights
        /// </summary>
        public FsVASILightInfo LeftVASI { get; set; }

        /// <summary>
        /// Info about the right VASI lights
        /// </summary>
        public FsVASILightInfo RightVASI { get; set; }
    }

    /// <summary>
    /// The pattern info the agent should use for runway take-off and landing
    /// </summary>
    [Serializable]
    public class FsRunwayPatternInfo
    {
        /// <summary>
        /// The runway take off pattern
        /// </summary>
        public FsPatternDirection DirectionTakeoff { get; set; }

        /// <summary>
        /// The runway landing pattern
        /// </summary>
        public FsPatternDirection DirectionLanding { get; set; }

        /// <summary>
        /// The pattern altitude in metres. Pattern altitude is always relative to MSL
        /// </summary>
        public double AltitudeMetres { get; set; }

        /// <summary>
        /// The pattern altitude in feet. Pattern altitude is always relative to MSL
        /// </summary>
        public double AltitudeFeet => AltitudeMetres * 3.28084;
    }
}
