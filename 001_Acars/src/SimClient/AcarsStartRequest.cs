/*
 * Describes the aircraft and sim at session start, with position held as FSUIPC latitude and
 * longitude types rather than the doubles used in AcarsDataRequest. It adds a cached FsLatLon
 * point and a JSON ToString built on Newtonsoft.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using AcarsLib.Enums;
using FSUIPC;
using LiteDB;
using Newtonsoft.Json;

namespace Acars.SimClient
{
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class AcarsStartRequest : AcarsRequest
    {
        [BsonIgnore] private bool _latLonCached;
        [BsonIgnore] private FsLatLonPoint _latLonPoint;


        public string Id { get; set; }
        public SimType SimType { get; set; }
        public AircraftType AircraftType { get; set; }
        public string Title { get; set; }
        public string ConfigFile { get; set; }
        public FsLatitude Latitude { get; set; }
        public FsLongitude Longitude { get; set; }
        public double Heading { get; set; }
        public double HeadingMagnetic { get; set; }
        public bool OnGround { get; set; }
        public bool ParkBrake { get; set; }

        public EngineType EngineType { get; set; }

        public bool GearRetractable { get; set; }
        public bool UnlimitedFuel { get; set; }
        public int DecisionHeight { get; set; }
        public double EstCruiseSpeed { get; set; }
        public bool Paused { get; set; }
        public double PropMaxRpm { get; set; }
        public int EngineCount { get; set; }
        public int FlapsCount { get; set; }

        [Obsolete]
        public int Hour { get; set; }

        [Obsolete]
        public int Minute { get; set; }

        [Obsolete]
        public int Day { get; set; }

        [Obsolete]
        public int Month { get; set; }

        [Obsolete]
        public int Year { get; set; }


        [BsonIgnore]
        public FsLatLonPoint FsLatLon
        {
            // Built on the first read and cached in the two BsonIgnore fields, so later changes to
            // Latitude or Longitude do not show here. JsonConvert reads this property too, so
            // ToString can fill the cache.
            get
            {
                if (_latLonCached)
                {
                    return _latLonPoint;
                }

                _latLonPoint = new FsLatLonPoint(Latitude, Longitude);
                _latLonCached = true;

                return _latLonPoint;
            }
        }

        [BsonIgnore]
        public override string ToString()
        {
            // Uses Newtonsoft.Json, unlike AcarsDataRequest.ToString, so the output includes the
            // obsolete date fields and the FsLatLon value.
            return JsonConvert.SerializeObject(this);
        }
    }
}
