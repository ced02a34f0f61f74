/*
 * Teaches LiteDB's global mapper how to store simulator geometry types and GeoCoordinate. Each
 * registered type is written as a JSON array string of its numbers and read back by parsing that
 * array and rebuilding the object by position, so the order of items in each serializer must match
 * the indices its deserializer reads. Deserializers never throw: a null parse result yields the
 * type's default, and any exception is logged and also yields the default. ConfigureDatabase is
 * the entry point and must run before documents holding these types are stored or loaded.
 */
using AcarsLib.SimObjects;
using FSUIPC;
using GeoCoordinatePortable;
using LiteDB;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;

namespace Acars.Database
{
    public class DatabaseConfig
    {
        /// <summary>
        /// Receives errors from the deserializers below, which are swallowed after logging.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Enum storage is switched to integers first, then the custom converters are registered on
        /// the same global mapper.
        /// </summary>
        public static void ConfigureDatabase()
        {
            BsonMapper.Global.EnumAsInteger = true;
            CastTypes();
        }
        /// <summary>
        /// Acts only on a member whose declared type is exactly T, storing it as its int value and
        /// casting the stored int back.
        /// </summary>
        private static void MapEnumAsInteger<T>(MemberMapper memberMapper) where T : Enum
        {
            if (memberMapper.DataType != typeof(T))
                return;

            memberMapper.Serialize = (obj, mapper) => new BsonValue((int)obj);
            memberMapper.Deserialize = (value, mapper) => (T)(object)value.AsInt32;
        }
        public static void CastTypes()
        {
            // A runway becomes a two-byte array [Number, Designator]; the designator enum is cast
            // to a byte on write and back on read.
            BsonMapper.Global.RegisterType<FsRunwayID>(
                        s => JsonConvert.SerializeObject(new List<byte> { s.Number, (byte)s.Designator }),
                        bson =>
                        {
                            try
                            {
                                // An array shorter than the indices read throws, which lands in
                                // the catch and returns the default struct.
                                List<byte> values = JsonConvert.DeserializeObject<List<byte>>(bson);
                                if (values is not null)
                                    return new FsRunwayID { Number = values[0], Designator = (FSRunwayDesignator)values[1] };
                                return default;
                            }
                            catch (Exception e)
                            {
                                Log.Error(e);
                                return default;
                            }
                        }
            );

            // Corner order is NE, NW, SE, SW, each as latitude then longitude, giving eight
            // doubles at indices 0 to 7.
            BsonMapper.Global.RegisterType<FsLatLonQuadrilateral>(
                s => JsonConvert.SerializeObject(new List<double>(8)
                {
                    s.NE.Latitude.DecimalDegrees,
                    s.NE.Longitude.DecimalDegrees,
                    s.NW.Latitude.DecimalDegrees,
                    s.NW.Longitude.DecimalDegrees,
                    s.SE.Latitude.DecimalDegrees,
                    s.SE.Longitude.DecimalDegrees,
                    s.SW.Latitude.DecimalDegrees,
                    s.SW.Longitude.DecimalDegrees
                }),
                bson =>
                {
                    try
                    {
                        List<double> values = JsonConvert.DeserializeObject<List<double>>(bson);
                        if (values is not null)
                            return new FsLatLonQuadrilateral
                            (
                                new FsLatLonPoint(values[0], values[1]),
                                new FsLatLonPoint(values[2], values[3]),
                                new FsLatLonPoint(values[4], values[5]),
                                new FsLatLonPoint(values[6], values[7])
                            );
                        return default;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                        return default;
                    }
                }
            );

            // Three values: centre latitude, centre longitude and radius in feet, rebuilt through
            // FromFeet so the unit stays feet.
            BsonMapper.Global.RegisterType<FsLatLonCircle>(
                s => JsonConvert.SerializeObject(new List<double>(3)
                {
                    s.Centre.Latitude.DecimalDegrees,
                    s.Centre.Longitude.DecimalDegrees,
                    s.RadiusFeet,
                }),
                bson =>
                {
                    try
                    {
                        List<double> values = JsonConvert.DeserializeObject<List<double>>(bson);
                        if (values is not null)
                            return FsLatLonCircle.FromFeet(new FsLatLonPoint(values[0], values[1]), values[2]);
                        return default;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                        return default;
                    }
                }
            );

            // Two values, latitude then longitude in decimal degrees.
            BsonMapper.Global.RegisterType<FsLatLonPoint>(
                p => JsonConvert.SerializeObject
                (
                    new List<double>(2)
                    {
                        p.Latitude.DecimalDegrees,
                        p.Longitude.DecimalDegrees
                    }
                ),
                bson =>
                {
                    try
                    {
                        List<double> values = JsonConvert.DeserializeObject<List<double>>(bson);
                        if (values is not null)
                            return new FsLatLonPoint(values[0], values[1]);
                        return default;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                        return default;
                    }
                }
            );

            // Stores altitude as a third value; because GeoCoordinate is a reference type, the
            // failure paths return null.
            BsonMapper.Global.RegisterType<GeoCoordinate>(
                p => JsonConvert.SerializeObject(new List<double>(3) { p.Latitude, p.Longitude, p.Altitude }),
                bson =>
                {
                    try
                    {
                        List<double> values = JsonConvert.DeserializeObject<List<double>>(bson);
                        if (values is not null)
                            return new GeoCoordinate(values[0], values[1], values[2]);
                        return null;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                        return null;
                    }
                }
            );
        }
    }
}
