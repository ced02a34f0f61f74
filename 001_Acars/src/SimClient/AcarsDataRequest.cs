/*
 * Holds one snapshot of aircraft state and derives engine, position and sim-activity values from
 * its raw fields. Engine checks compare per-engine fuel flow and N2 arrays with a threshold that
 * Configuration gives for the current EngineType. AnyEnginesRunning, AllEnginesRunning and
 * EngineN2Average read the first EngineCount entries of those arrays. Position objects are built
 * lazily from Latitude and Longitude and then kept. LiteDB's BsonIgnore keeps derived members out
 * of stored documents, while ToString honours the System.Text.Json JsonIgnore that the alias
 * names.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using AcarsLib.Enums;
using AcarsLib.SimObjects;
using FSUIPC;
using GeoCoordinatePortable;
using LiteDB;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using JsonIgnoreAttribute = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Acars.SimClient
{
    public class AcarsDataRequest : AcarsRequest
    {
        private GeoCoordinate _location;

        /// <inheritdoc />
        public AcarsDataRequest()
        {
            // A fresh sample starts on the ground with VerticalSpeedTouchdown at 32767, a positive
            // value that AcarsDataBuffer.GetLandingRate skips.
            VerticalSpeedTouchdown = 32767;
            OnGround = true;
        }

        [BsonIgnore] public bool IsFilled { get; set; }

        public bool Paused { get; set; }
        public bool Replay { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Pitch { get; set; }
        public double Bank { get; set; }
        public int Heading { get; set; }
        public int HeadingMagnetic { get; set; }
        public double MagVar { get; set; }
        public double GroundAltitude { get; set; }
        public double PlaneAltitude { get; set; }
        public double GroundSpeed { get; set; }
        public double AirspeedIndicated { get; set; }
        public double AirspeedRedline { get; set; }
        [Obsolete] public int VerticalSpeed { get; set; }
        public double VerticalSpeedDbl { get; set; }
        public double VerticalSpeedTouchdown { get; set; }
        public bool OnGround { get; set; }
        public bool UnlimitedFuel { get; set; }
        public double FuelQuantity { get; set; }
        public double TotalWeight { get; set; }
        public double PayloadWeight { get; set; }
        public double ZeroFuelWeight { get; set; }
        public bool ParkBrake { get; set; }

        [Obsolete("Use SimRateDbl")] public int SimRate { get; set; }

        public double SimRateDbl { get; set; }
        public int SimGroundSpeed { get; set; }
        public bool SlewActive { get; set; }
        public bool GearUp { get; set; }
        public bool OverspeedWarning { get; set; }
        public bool StallWarning { get; set; }
        [Obsolete] public int GForce { get; set; }
        public double GForceDbl { get; set; }
        public double GForceTouchDown { get; set; }
        public EngineType EngineType { get; set; }
        public short EngineCount { get; set; }
        public float[] EngineN2Percent { get; set; }
        public float[] EngineFuelFlow { get; set; }
        public double N1Percent { get; set; }
        public double[] Throttles { get; set; }
        public double EngineRpm { get; set; }
        public double EngineMaxRpm { get; set; }
        public double ThrottlePct { get; set; }
        public double Engine1ThrottlePct { get; set; }
        public double Engine2ThrottlePct { get; set; }
        public double Engine3ThrottlePct { get; set; }
        public double Engine4ThrottlePct { get; set; }
        public int Flaps { get; set; }
        public bool BeaconLights { get; set; }
        public bool NavigationLights { get; set; }
        public bool StrobeLights { get; set; }
        public bool LandingLights { get; set; }
        public bool LogoLight { get; set; }
        public bool TaxiLights { get; set; }
        public bool WingLights { get; set; }
        [JsonIgnore] public FsRunway ApproachingRunway { get; set; }
        [JsonIgnore] public FsRunway Runway { get; set; }

        /// <summary>
        /// True if any of Paused, Replay or SlewActive is set. It is not stored by LiteDB but still
        /// appears in ToString output.
        /// </summary>
        [BsonIgnore] public bool SimInactive => Paused || Replay || SlewActive;

        [BsonIgnore]
        [JsonIgnore]
        public FsLatLonPoint FsLatLon
        {
            // Built on the first read and then served from the cache, so Latitude or Longitude set
            // after that read are not reflected here; Location caches the same way.
            get
            {
                if (LatLonCached)
                {
                    return LatLonPoint;
                }

                LatLonPoint = new FsLatLonPoint(Latitude, Longitude);
                LatLonCached = true;

                return LatLonPoint;
            }
        }

        [JsonIgnore] private FsLatLonPoint LatLonPoint { get; set; }

        [JsonIgnore] private bool LatLonCached { get; set; }

        [BsonIgnore]
        public double EngineN2Average
        {
            get
            {
                // Returns 0 when there are no engines or no N2 array; otherwise the array must
                // hold at least EngineCount values. For three engines at 60, 61 and 61 percent,
                // 182 / 3 = 60.666... rounds to 60.67.
                if (EngineCount == 0 || EngineN2Percent == null)
                {
                    return 0;
                }

                double avg = 0;
                for (var i = 0; i < EngineCount; i++)
                {
                    avg += EngineN2Percent[i];
                }

                return Math.Round(avg / EngineCount, 2);
            }
        }

        [BsonIgnore]
        public bool AnyEnginesRunning
        {
            get
            {
                // Zero engines give false. The first four engines are checked one by one and the
                // loop from index 4 covers the rest, so every index below EngineCount is tested;
                // the first running engine returns true.
                if (EngineCount == 0)
                {
                    return false;
                }

                if (EngineCount >= 1 && IsEngineRunning(0))
                {
                    return true;
                }

                if (EngineCount >= 2 && IsEngineRunning(1))
                {
                    return true;
                }

                if (EngineCount >= 3 && IsEngineRunning(2))
                {
                    return true;
                }

                if (EngineCount >= 4 && IsEngineRunning(3))
                {
                    return true;
                }

                for (var i = 4; i < EngineCount; i++)
                {
                    if (IsEngineRunning(i))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        [BsonIgnore]
        public bool AllEnginesRunning
        {
            get
            {
                // Zero engines give false, not true. Every index below EngineCount must pass
                // IsEngineRunning, and the first engine that fails returns false.
                if (EngineCount == 0)
                {
                    return false;
                }

                if (EngineCount >= 1 && !IsEngineRunning(0))
                {
                    return false;
                }

                if (EngineCount >= 2 && !IsEngineRunning(1))
                {
                    return false;
                }

                if (EngineCount >= 3 && !IsEngineRunning(2))
                {
                    return false;
                }

                if (EngineCount >= 4 && !IsEngineRunning(3))
                {
                    return false;
                }

                for (var i = 4; i < EngineCount; i++)
                {
                    if (!IsEngineRunning(i))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        [BsonIgnore]
        [JsonIgnore]
        public GeoCoordinate Location
        {
            get
            {
                _location ??= new GeoCoordinate(Latitude, Longitude);
                return _location;
            }
        }

        public bool IsEngineGettingFuel(int index)
        {
            // An index at or above EngineCount gives false, and EngineFuelFlow must hold at least
            // EngineCount entries. Fuel flow must be strictly greater than the threshold for this
            // EngineType.
            if (EngineCount == 0 || index >= EngineCount)
            {
                return false;
            }

            return EngineFuelFlow[index] >
                   Configuration.Values.Aircraft.GetFuelStartForEngineType(EngineType);
        }

        public bool IsEngineRunning(int index)
        {
            // Running means that fuel flow and N2 percent are both strictly above the
            // GetFuelStartForEngineType value. An N2 exactly at that value passes the next check
            // but fails the final one, so the result is false.
            if (EngineCount == 0 || index >= EngineCount)
            {
                return false;
            }

            if (!IsEngineGettingFuel(index))
            {
                return false;
            }

            if (!IsEngineGettingFuel(index) ||
                EngineN2Percent[index] < Configuration.Values.Aircraft.GetFuelStartForEngineType(EngineType))
            {
                return false;
            }

            return IsEngineGettingFuel(index) &&
                   EngineN2Percent[index] > Configuration.Values.Aircraft.GetFuelStartForEngineType(EngineType);
        }

        /// <summary>
        /// This overload applies only when the argument is typed AcarsDataRequest; object.Equals
        /// still compares references. Samples match when Latitude and Longitude are exactly equal,
        /// and a null argument throws.
        /// </summary>
        public bool Equals(AcarsDataRequest acars)
        {
            return acars.Latitude == Latitude && acars.Longitude == Longitude;
        }

        /// <summary>Returns a JSON string of the contents of this instance.</summary>
        /// <returns>A JSON string of the contents of this instance.</returns>
        public override string ToString()
        {
            // Output includes computed properties marked only with BsonIgnore, such as SimInactive
            // and EngineN2Average, whose getters run during serialization. FsLatLon, Location and
            // both runways are left out.
            return System.Text.Json.JsonSerializer.Serialize(this);
        }
    }
}
