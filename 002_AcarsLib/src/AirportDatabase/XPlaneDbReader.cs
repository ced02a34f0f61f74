using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AcarsLib.SimObjects;
using FSUIPC;
using NLog;

namespace AcarsLib.AirportDatabase
{
    /// <summary>
    /// Reads the airports, runways and start locations (gates) of an X-Plane install from its
    /// apt.dat files: the Custom Scenery packs first, then the default airports, so an add-on
    /// airport wins over the default one with the same ICAO.
    /// </summary>
    public class XPlaneDbReader
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private const string AptDat = "Earth nav data/apt.dat";
        private const string GlobalAirports = "Global Airports";

        /// <summary>
        /// Gates carry no size in a start-location row, so each gets this radius.
        /// </summary>
        private const double GateRadiusMetres = 30;

        public FsAirportCollection ReadScenery(string basePath)
        {
            var airports = new FsAirportCollection();
            var seen = new HashSet<string>();
            foreach (var file in GetAptDatFiles(basePath))
            {
                Log.Info($"Reading {file}");
                ReadAptDat(file, airports, seen);
            }

            Log.Info($"Read {airports.Count} X-Plane airports");
            return airports;
        }

        /// <summary>
        /// The Custom Scenery packs by name, then the default airports of X-Plane 11 (in Custom
        /// Scenery and Resources) and X-Plane 12 (in Global Scenery).
        /// </summary>
        private static IEnumerable<string> GetAptDatFiles(string basePath)
        {
            var customScenery = Path.Combine(basePath, "Custom Scenery");
            var packs = Directory.Exists(customScenery)
                ? Directory.GetDirectories(customScenery).OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                : Enumerable.Empty<string>();
            var defaults = new[]
            {
                Path.Combine(customScenery, GlobalAirports),
                Path.Combine(basePath, "Global Scenery", GlobalAirports),
                Path.Combine(basePath, "Resources", "default scenery", "default apt dat")
            };

            return packs.Where(p => Path.GetFileName(p) != GlobalAirports).Concat(defaults)
                .Select(p => Path.Combine(p, AptDat)).Where(File.Exists);
        }

        /// <summary>
        /// Row 1 opens a land airport (elevation in feet, ICAO, name); 16 and 17 (seaplane base,
        /// heliport) close it. Row 100 is a land runway with both ends, row 1300 a start location.
        /// An airport already read from an earlier file, or one without a runway, is left out.
        /// </summary>
        private static void ReadAptDat(string file, FsAirportCollection airports, HashSet<string> seen)
        {
            FsAirport airport = null;
            foreach (var line in File.ReadLines(file))
            {
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0)
                {
                    continue;
                }

                try
                {
                    switch (f[0])
                    {
                        case "1" when f.Length >= 5:
                            airport = null;
                            if (!seen.Add(f[4].ToUpperInvariant()))
                            {
                                continue;
                            }

                            airport = new FsAirport
                            {
                                ICAO = f[4].ToUpperInvariant(),
                                Name = string.Join(" ", f.Skip(5)),
                                AltitudeFeet = Parse(f[1])
                            };
                            break;
                        case "16":
                        case "17":
                        case "99":
                            airport = null;
                            break;
                        case "100" when airport != null && f.Length >= 20:
                            AddRunway(airport, f);
                            if (airport.Runways.Count == 2)
                            {
                                airports.Add(airport);
                            }

                            break;
                        case "1300" when airport != null && f.Length >= 5:
                            var location = new FsLatLonPoint(Parse(f[1]), Parse(f[2]));
                            airport.Gates.Add(new FsGate
                            {
                                ICAO = airport.ICAO,
                                ID = f.Length > 6 ? string.Join(" ", f.Skip(6)) : "",
                                Location = location,
                                HeadingTrue = Parse(f[3]),
                                RadiusMetres = GateRadiusMetres,
                                Type = f[4] switch
                                {
                                    "gate" => FsGateType.GATE_MEDIUM,
                                    "hangar" => FsGateType.HANGAR,
                                    "tie_down" => FsGateType.RAMP_GA,
                                    _ => FsGateType.NONE
                                },
                                Bounds = FsLatLonCircle.FromMetres(location, GateRadiusMetres),
                                Airlines = new List<string>()
                            });
                            break;
                    }
                }
                catch (FormatException e)
                {
                    Log.Warn($"Skipping row in {file}: {line} ({e.Message})");
                }
            }
        }

        /// <summary>
        /// Row 100: width (m) and surface, then per end its number, lat, lon and displaced
        /// threshold (m), nine fields per end from field 8. Each end starts at its own lat/lon and
        /// points at the other; the first runway places the airport at its middle.
        /// </summary>
        private static void AddRunway(FsAirport airport, string[] f)
        {
            var widthFeet = Parse(f[1]) * 3.28084;
            var ends = new[] { 8, 17 };
            var points = ends.Select(i => new FsLatLonPoint(Parse(f[i + 1]), Parse(f[i + 2]))).ToArray();
            var lengthFeet = points[0].DistanceFromInFeet(points[1]);
            if (airport.Runways.Count == 0)
            {
                airport.Location = points[0].OffsetByFeet(points[0].BearingTo(points[1]), lengthFeet / 2);
            }

            for (var e = 0; e < 2; e++)
            {
                var start = points[e];
                var heading = start.BearingTo(points[1 - e]);
                var displacedMetres = Parse(f[ends[e] + 3]);
                airport.Runways.Add(new FsRunway
                {
                    RunwayID = ParseRunwayId(f[ends[e]]),
                    ICAO = airport.ICAO,
                    HeadingMagnetic = Math.Round(heading, 2),
                    StartLocation = start,
                    ThresholdLocation = start.OffsetByMetres(heading, displacedMetres),
                    ThresholdOffsetFeet = Math.Round(displacedMetres * 3.28084, 2),
                    LengthFeet = lengthFeet,
                    WidthFeet = widthFeet,
                    Surface = ParseSurface(f[2]),
                    Bounds = FsLatLonQuadrilateral.ForRunway(start, heading, widthFeet, lengthFeet)
                });
            }
        }

        /// <summary>
        /// "09L" gives 9 LEFT, "27" gives 27 with no designator.
        /// </summary>
        private static FsRunwayID ParseRunwayId(string id)
        {
            var designator = char.ToUpperInvariant(id[^1]) switch
            {
                'L' => FSRunwayDesignator.LEFT,
                'R' => FSRunwayDesignator.RIGHT,
                'C' => FSRunwayDesignator.CENTRE,
                _ => FSRunwayDesignator.NONE
            };
            var number = designator == FSRunwayDesignator.NONE ? id : id[..^1];
            return new FsRunwayID { Number = byte.Parse(number, CultureInfo.InvariantCulture), Designator = designator };
        }

        /// <summary>
        /// apt.dat surface codes: 1 and 20-38 asphalt, 2 and 50-57 concrete, 3 grass, 4 dirt,
        /// 5 gravel, 13 water, 14 snow or ice.
        /// </summary>
        private static FsSurface ParseSurface(string code)
        {
            var c = int.Parse(code, CultureInfo.InvariantCulture);
            return c switch
            {
                1 or (>= 20 and <= 38) => FsSurface.Asphalt,
                2 or (>= 50 and <= 57) => FsSurface.Concrete,
                3 => FsSurface.Grass,
                4 => FsSurface.Dirt,
                5 => FsSurface.Gravel,
                13 => FsSurface.Water,
                14 => FsSurface.Snow,
                _ => FsSurface.UNKNOWN
            };
        }

        private static double Parse(string value) => double.Parse(value, CultureInfo.InvariantCulture);
    }
}
