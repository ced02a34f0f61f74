/*
 * Models an airport loaded from scenery data and stored with LiteDB, and tracks the player's live
 * position relative to it. Only identity, location, altitudes and magnetic variation are stored;
 * members marked BsonIgnore hold scenery details, the child collections and per-update results.
 * SetLatitude and SetLongitude each take one value, and Location is built once both are present.
 * UpdateLocations is then called with the player's position to refresh distances, bearings and the
 * runway, gate and helipad flags.
 */
using System;
using AcarsLib.Enums.Extensions;
using FSUIPC;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LiteDB;
using AcarsLib.Utils;

namespace AcarsLib.SimObjects
{
    public class FsAirport
    {
        public int Id { get; set; }

        public string ICAO { get; set; }
        public string IATA { get; set; }
        public string FaaCode { get; set; }
        public string Name { get; set; }
        public string Country { get; set; }
        public string State { get; set; }
        public string City { get; set; }

        [BsonIgnore]
        public string SceneryFilePath { get; set; }

        [BsonIgnore]
        public string SceneryName { get; set; }

        /// <summary>
        /// Set by the BGL scan when the airport carries a delete record (it replaces a default one).
        /// </summary>
        [BsonIgnore]
        public bool IsAddonAirport { get; set; }

        public FsLatLonPoint Location { get; set; }

        public double AltitudeFeet { get; set; }

        public double TransitionAltitude { get; set; }

        public double TransitionLevel { get; set; }

        public double MagVar { get; set; }

        [BsonIgnore]
        public double AltitudeMetres
        {
            // Divides by 3.28084 feet per metre, so 328.084 ft gives 100 m.
            get { return AltitudeFeet / 3.28084; }
        }

        [BsonIgnore]
        public double DistanceNauticalMiles
        {
            // Derived from DistanceKilometres, so 10 km times 0.5399565 gives about 5.4 NM.
            get { return DistanceKilometres * 0.5399565; }
        }

        /// <summary>
        /// Written by UpdateLocations and zero until that method first runs.
        /// </summary>
        [BsonIgnore]
        public double DistanceKilometres { get; set; }

        [BsonIgnore]
        public double BearingToTrue { get; set; }

        [BsonIgnore]
        public double BearingToMagnetic
        {
            get; set;
        }

        [BsonIgnore]
        public FsLatitude? Latitude { get; set; }

        [BsonIgnore]
        public FsLongitude? Longitude { get; set; }


        [BsonIgnore]
        public FsRunwayCollection Runways { get; set; } = new FsRunwayCollection();

        [BsonIgnore]
        public FsGatesCollection Gates { get; set; } = new FsGatesCollection();

        [BsonIgnore]
        public FsHelipadsCollection Helipads { get; set; } = new FsHelipadsCollection();

        public FsAirport()
        {
        }

        public void SetLatitude(double latitude)
        {
            // Only the first value counts. Later calls return without changing anything, so a
            // second coordinate never moves the airport.
            if (Latitude != null)
            {
                return;
            }
            Latitude = new FsLatitude(latitude);
            // Location is built only once the longitude is also set, whichever of the two values
            // arrives first.
            CheckLatLongSet();
        }

        public void SetLongitude(double longitude)
        {
            if (Longitude != null)
            {
                return;
            }
            Longitude = new FsLongitude(longitude);
            CheckLatLongSet();
        }

        private void CheckLatLongSet()
        {
            if (Latitude != null)
            {
                if (Longitude != null)
                {
                    // The casts unwrap the nullable values, and both were checked just above.
                    Location = new FsLatLonPoint((FsLatitude)Latitude, (FsLongitude)Longitude);
                }
            }
        }

        /// <summary>
        /// Location must be set before this is called, because every airport distance and bearing
        /// is measured to it. magVar is subtracted from true bearings to give magnetic ones: a true
        /// bearing of 100 with magVar 5 gives 95. Runway bearings stay true only.
        /// </summary>
        public void UpdateLocations(FsLatLonPoint location, double headingTrue, double magVar = 0.0, bool isPlayerOnGround = true)
        {
            DistanceKilometres = location.DistanceFromInMetres(Location) / 1000;
            BearingToTrue = location.BearingTo(Location);
            BearingToMagnetic = BearingToTrue - magVar;

            foreach (var runway in Runways)
            {
                double distanceToStart = location.DistanceFromInMetres(runway.StartLocation);
                double distanceToThreshold = location.DistanceFromInMetres(runway.ThresholdLocation);
                // Keeps the nearer of the start and the threshold, so a player at either end of
                // the runway reads a small distance.
                runway.DistanceMetres = distanceToStart < distanceToThreshold ? distanceToStart : distanceToThreshold;
                runway.BearingToTrue = location.BearingTo(runway.StartLocation);


                var isFacing = GeometryUtils.FacingGeneralDirection(runway.HeadingTrue, headingTrue, 90);
                var isInRunwayBounds = runway.Bounds.ContainsPoint(location);

                //Check if approaching
                var edgeDistance = GeometryUtils.DistanceToEdges(location, runway);
                // A value below 75, in whatever units DistanceToEdges returns, marks the runway as
                // being approached. This method only ever sets the flag to true.
                if (edgeDistance < 75)
                {
                    runway.ApproachingRunway = true;
                    runway.ApproachingRunwayDistance = runway.DistanceMetres;
                }

                // The player must be on the ground, inside the runway bounds and facing within 90
                // degrees of the runway heading.
                runway.IsPlayerOnRunway = isPlayerOnGround & isInRunwayBounds && isFacing;
                runway.IsPlayerFacingRunwayDirection = isPlayerOnGround & isInRunwayBounds & isFacing;
            }

            foreach (var gate in Gates)
            {
                gate.DistanceMetres = location.DistanceFromInMetres(gate.Location);
                gate.BearingToTrue = location.BearingTo(gate.Location);
                gate.BearingToMagnetic = gate.BearingToTrue - magVar;

                // Every gate is updated, so one the player has left loses its flag; when the
                // player is at several, GetPlayerGate picks the nearest.
                gate.IsPlayerAtGate = isPlayerOnGround && gate.DistanceMetres < 1000 &&
                                      gate.DistanceMetres <= gate.RadiusMetres;
            }
            foreach (var helipad in Helipads)
            {
                helipad.DistanceMetres = location.DistanceFromInMetres(helipad.Location);
                helipad.BearingToTrue = location.BearingTo(helipad.Location);
                helipad.BearingToMagnetic = helipad.BearingToTrue - magVar;

                // Gives the smallest angle between the two headings, wrapping at 360. For headings
                // of 350 and 10, this is 180 - |340 - 180| = 20.
                var angleDiff = 180 - Math.Abs(Math.Abs(headingTrue - helipad.HeadingTrue) - 180);

                // The player must be on the ground, within 10000 m, within 90 degrees of the pad
                // heading and inside the pad's quadrilateral.
                helipad.IsPlayerOnHelipad = isPlayerOnGround && helipad.DistanceMetres < 10000 && angleDiff <= 90 &&
                                            helipad.Bounds.ContainsPoint(location);
            }
        }

        public override string ToString()
        {
            return ICAO + ": " + Name;
        }
    }
}
