/*
 * Holds a helipad's position, altitude, heading, size, surface and bounds, with DataMember marking
 * the descriptive members. Distance, bearings and IsPlayerOnHelipad are filled in by
 * FsAirport.UpdateLocations. FsHelipadsCollection finds helipads by ID.
 */
using System;
using System.Runtime.Serialization;
using FSUIPC;
using LiteDB;
using Newtonsoft.Json;

namespace AcarsLib.SimObjects
{
    public class FsHelipad
    {
        [DataMember]
        public string ID;

        /// <summary>
        /// This is the LiteDB document id, separate from the ID field above.
        /// </summary>
        public ObjectId Id { get; set; }

        [DataMember]
        public FsLatLonPoint Location { get; set; }

        [DataMember]
        public double AltitudeFeet { get; set; }
        public double AltitudeMetres
        {
            // Feet are divided by 3.28084, so 32.8084 ft gives 10 m. Length and width are
            // converted the same way.
            get { return AltitudeFeet / 3.28084; }
        }

        [DataMember]
        public double MagVar { get; set; }

        public double HeadingMagnetic
        {
            get { return HeadingTrue - MagVar; }
        }

        [DataMember]
        public double HeadingTrue { get; set; }

        [DataMember]
        public double LengthFeet { get; set; }

        public double LengthMetres
        {
            get { return LengthFeet / 3.28084; }
        }

        [DataMember]
        public double WidthFeet { get; set; }

        public double WidthMetres
        {
            get { return WidthFeet / 3.28084; }
        }

        [DataMember]
        public FsSurface Surface { get; set; }

        /// <summary>
        /// UpdateLocations tests the player's position against this quadrilateral to decide whether
        /// the player is on the pad.
        /// </summary>
        [DataMember]
        public FsLatLonQuadrilateral Bounds { get; set; }

        public double DistanceNauticalMiles
        {
            get { return DistanceMetres / 1852; }
        }

        public double DistanceFeet
        {
            get { return DistanceMetres * 3.28084; }
        }

        public double DistanceMetres { get; set; }

        public double BearingToTrue { get; set; }

        public double BearingToMagnetic { get; set; }

        public bool IsPlayerOnHelipad { get; set; }

        public FsHelipadType Type { get; set; }

        [DataMember]
        public bool Closed { get; set; }

        public override string ToString()
        {
            return ID;
        }
    }

    public class FsHelipadsCollection : System.Collections.Generic.List<FsHelipad>
    {
        public FsHelipad this[string ID]
        {
            // Matches case-sensitively and returns null when no helipad has the given ID.
            get { return Find(g => g.ID == ID); }
        }
    }
}
