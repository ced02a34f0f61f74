/*
 * Describes a parking gate stored with LiteDB. Its true heading, radius, location, bounds and
 * airlines are stored, while distance, bearings and the at-gate flag are filled in by
 * FsAirport.UpdateLocations. FsGatesCollection looks gates up by ID and, after an update, picks
 * the gate the player is at.
 */
using System.Collections.Generic;
using FSUIPC;
using AcarsLib.Enums.Extensions;
using Flurl.Http.Configuration;
using LiteDB;
using Newtonsoft.Json;

namespace AcarsLib.SimObjects
{
    public class FsGate
    {
        public ObjectId Id { get; set; }

        public string ID { get; set; }
        public string ICAO { get; set; }

        public double MagVar { get; set; }
        public double RadiusMetres { get; set; }

        [BsonIgnore]
        public double RadiusFeet
        {
            get { return RadiusMetres * 3.28084; }
        }
        public FsLatLonPoint Location { get; set; }

        [BsonIgnore]
        public double HeadingMagnetic
        {
            // Magnetic heading is true heading minus variation, so 90 true with MagVar 3 gives 87.
            get { return HeadingTrue - MagVar; }
        }

        public double HeadingTrue { get; set; }

        /// <summary>
        /// This is the raw stored value behind Type, which casts between byte and FsGateType in
        /// both directions.
        /// </summary>
        public byte _type { get; set; }

        [BsonIgnore]
        public FsGateType Type
        {
            get { return (FsGateType)_type; }
            set { _type = (byte)value; }
        }

        public FsLatLonCircle Bounds { get; set; }
        [BsonIgnore]
        public double DistanceNauticalMiles
        {
            // Uses 1852 metres per nautical mile, so 926 m gives 0.5 NM.
            get { return DistanceMetres / 1852; }
        }

        [BsonIgnore]
        public double DistanceFeet
        {
            get { return DistanceMetres * 3.28084; }
        }

        [BsonIgnore]
        public double DistanceMetres { get; set; }

        [BsonIgnore]
        public double BearingToTrue { get; set; }

        [BsonIgnore]
        public double BearingToMagnetic { get; set; }

        [BsonIgnore]
        public bool IsPlayerAtGate { get; set; }
        public List<string> Airlines { get; set; }

        public override string ToString()
        {
            // A gate of Unknown type shows only its ID. Other gates add the type description in
            // parentheses.
            if (Type != FsGateType.Unknown)
            {
                return ID + " (" + Type.Description() + ")";
            }
            return ID;
        }
    }

    public class FsGatesCollection : List<FsGate>
    {
        public FsGatesCollection()
        {
        }

        public FsGate this[string ID]
        {
            // Matches the ID exactly and case-sensitively, and returns null when no gate has it.
            get { return Find(g => g.ID == ID); }
        }

        /// <summary>
        /// Reads the flags set by the last UpdateLocations call, so the result is only current
        /// after that call. Returns null when no gate is flagged. Otherwise it returns the nearest
        /// flagged gate, and on equal distances the earlier gate in the list wins because the
        /// comparison is strict.
        /// </summary>
        public FsGate GetPlayerGate()
        {
            var gates = FindAll(g => g.IsPlayerAtGate);
            if (gates.Count == 0)
            {
                return null;
            }
            if (gates.Count == 1)
            {
                return gates[0];
            }
            FsGate closestGate = gates[0];
            foreach (var gate in gates)
            {
                if (gate.DistanceMetres < closestGate.DistanceMetres)
                {
                    closestGate = gate;
                }
            }
            return closestGate;
        }
    }
}
