using AcarsLib.Utils.Extensions;
using FSUIPC;
using GeoCoordinatePortable;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Acars.Flightplans.Parsers
{
    /// <summary>
    /// X-Plane Flightplan parser.
    /// </summary>
    public class XPlaneParser : AbstractFlightPlanParser
    {
        /// <summary>
        /// IgnorePatternWhitespace makes literal spaces in the patterns insignificant, so both
        /// regexes separate fields with explicit \s tokens; matches are unanchored and take the
        /// first fit in the text.
        /// </summary>
        private const RegexOptions _ropts = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Regular Expressions для разных секций файла X-Plane.
        /// Основное описание: https://developer.x-plane.com/article/flightplan-file-structure/
        /// </summary>
        private static readonly Regex LegacyRegEx = new Regex(@"(?<id>[\S]+)\s(?<alt>[\d.\+\-]+)\s(?<lat>[\d.\+\-]+)\s(?<lon>[\d.\+\-]+)", _ropts);
        /// <summary>
        /// Same as the legacy pattern with a via field between id and alt; ParseXp11 reads via to
        /// tell departure (ADEP) from arrival (ADES) airports.
        /// </summary>
        private static readonly Regex Xp11RegEx = new Regex(@"(?<id>[\S]+)\s(?<via>[\S]+)\s(?<alt>[\d.\+\-]+)\s(?<lat>[\d.\+\-]+)\s(?<lon>[\d.\+\-]+)", _ropts);

        /// <summary>
        /// Set by Run before either parser is called; both parsers write their results through it,
        /// and Run then reads the points back for route and distance.
        /// </summary>
        private Models.FlightPlan _plan;
        /// <summary>
        /// Used with a split limit of two, so the first token is the type code and the second piece
        /// keeps the rest of the line, inner spaces included, for the regex.
        /// </summary>
        private static readonly char[] Delim = { ' ', '\t' };

        // Read file lines and call method based on flightplan version
        public override void Run(ref Models.FlightPlan fplan, StreamReader stream)
        {
            _plan = fplan;
            // Counts physical lines, blank ones too, so only the file's first and second physical
            // lines are treated as header; once a parser has run, the stream is at its end and the
            // loop exits.
            var lineNo = 0;

            while (!stream.EndOfStream)
            {
                var line = stream.ReadLine();
                lineNo++;
                if (string.IsNullOrWhiteSpace(line) || string.IsNullOrEmpty(line)) continue;

                switch (lineNo)
                {
                    case 1:
                        if (line != "I" && line != "A")
                        {
                            Log.Error("Not a valid X-Plane FMS file");
                            // Returning here leaves Route and Distance untouched.
                            return;
                        }

                        break;
                    case 2:
                        // Only the leading number of the version line is used, and int.Parse
                        // throws if it is not numeric. A version other than 3 or 1100 matches no
                        // case, so the remaining lines are read and ignored and no points are
                        // added.
                        switch (int.Parse(line.Split(' ')[0]))
                        {
                            case 3: // Legacy Flightplan
                                stream.ReadLine(); // line with total number of waypoints
                                stream.ReadLine(); // line with initial alt and dest alt/rwy
                                ParseLegacy(stream);
                                break;
                            case 1100:
                                ParseXp11(stream);
                                break;
                        }

                        break;
                }
            }

            // The route is the waypoints in order; the distance runs along departure, waypoints and arrival.
            _plan.Route = string.Join(" ", _plan.Points.Select(p => p.Name));
            // Null departure or arrival coordinates are dropped, so a plan missing either still
            // gets a distance over the remaining points.
            var path = new[] { _plan.DepartureCoords }.Concat(_plan.Points.Select(p => new GeoCoordinate(p.Latitude, p.Longitude)))
                .Append(_plan.ArrivalCoords).Where(c => c != null).Select(c => new FsLatLonPoint(c.Latitude, c.Longitude)).ToList();
            // Pairs each point with the next: departure, two waypoints and arrival give three
            // legs, which are summed and rounded to two decimals; zero or one point gives 0.
            _plan.Distance = Math.Round(path.Zip(path.Skip(1), (a, b) => a.DistanceFromInNauticalMiles(b)).Sum(), 2);
        }

        // Reader that max handle legacy x-plane flightplan verison
        private void ParseLegacy(StreamReader stream)
        {
            var cruisingAlt = 0;
            // Legacy airports carry no role marker, so the first type 1 line becomes departure and
            // every later one overwrites arrival, leaving the last airport as destination.
            var first = true; // assume first waypoint is DEP airport and last is ARR airport

            while (!stream.EndOfStream)
            {
                var line = stream.ReadLine();

                //Skip empty lines and comment lines (starting with ##)
                if (string.IsNullOrWhiteSpace(line)) continue;
                var substr = line.Split(Delim, 2, StringSplitOptions.RemoveEmptyEntries);
                // Comment lines are recognised only when ## stands alone as the first token.
                if (substr[0] == "##") continue;

                
                var code = int.Parse(substr[0]);
                Match match = LegacyRegEx.Match(substr[1]);
                // Type 0 lines and remainders the pattern does not fit are skipped without
                // touching the plan.
                if (!match.Success || code == 0) continue;
                if (code == 1) // Airport
                {
                    if (first)
                    {
                        _plan.DepartureAirportICAO = match.Groups["id"].Value;
                        _plan.DepartureCoords = new GeoCoordinatePortable.GeoCoordinate(
                            match.Groups["lat"].Value.ToDouble(),
                            match.Groups["lon"].Value.ToDouble()
                            );
                        first = false;
                    }
                    else
                    {
                        _plan.ArrivalAirportICAO = match.Groups["id"].Value;
                        _plan.ArrivalCoords = new GeoCoordinatePortable.GeoCoordinate(
                            match.Groups["lat"].Value.ToDouble(),
                            match.Groups["lon"].Value.ToDouble()
                            );
                    }
                }
                else
                {
                    var lat = match.Groups["lat"].Value;
                    var lon = match.Groups["lon"].Value;

                    var point = new Models.RoutePoint(lat.ToDouble(),lon.ToDouble())
                    {
                        Name = match.Groups["id"].Value
                    };

                    // Find Max alt in waypoint list
                    var alt = match.Groups["alt"].Value.ToDouble();
                    // Starts from 0, so negative altitudes never lower it; for example, waypoint
                    // alts 5000, 35000.7 and 12000 give 35000, since the cast truncates.
                    if (alt > cruisingAlt)
                    {
                        // checked makes an altitude outside int range throw OverflowException
                        // instead of wrapping.
                        cruisingAlt = checked((int)alt);
                    }

                    _plan.AddPoint(point);
                }
            }

            // Written once after the loop, so it is set only if parsing reaches the end of the
            // stream.
            _plan.CruiseAlt = cruisingAlt;
        }

        // Reader that max handle X-Plane 11 flightplan verison
        private void ParseXp11(StreamReader stream)
        {
            var cruisingAlt = 0;
            // Every line up to and including the NUMENR line is ignored; only the lines after it
            // are parsed as entries.
            var numenrSeen = false;

            while (!stream.EndOfStream)
            {
                var line = stream.ReadLine();

                //Skip empty lines and comment lines (starting with ##)
                if (string.IsNullOrWhiteSpace(line)) continue;
                var substr = line.Split(Delim, 2, StringSplitOptions.RemoveEmptyEntries);
                if (substr[0] == "##") continue;

                if (!numenrSeen)
                {
                    if (substr[0] == "NUMENR")
                    {
                        numenrSeen = true;
                    }
                } 
                else
                {
                    var code = int.Parse(substr[0]);
                    Match match = Xp11RegEx.Match(substr[1]);
                    // Only type 0 lines are skipped before the entry is used.
                    if (code == 0) continue;
                    if (code == 1)
                    {
                        // Airport lines are told apart by the via field; a type 1 line with any
                        // other via value changes nothing.
                        switch (match.Groups["via"].Value)
                        {
                            //Airport
                            case "ADEP":
                                _plan.DepartureAirportICAO = match.Groups["id"].Value;
                                _plan.DepartureCoords = new GeoCoordinatePortable.GeoCoordinate(
                                    match.Groups["lat"].Value.ToDouble(),
                                    match.Groups["lon"].Value.ToDouble()
                                );
                                break;
                            case "ADES":
                                _plan.ArrivalAirportICAO = match.Groups["id"].Value;
                                _plan.ArrivalCoords = new GeoCoordinatePortable.GeoCoordinate(
                                    match.Groups["lat"].Value.ToDouble(),
                                    match.Groups["lon"].Value.ToDouble()
                                );
                                break;
                        }
                    }
                    else
                    {
                        var lat = match.Groups["lat"].Value;
                        var lon = match.Groups["lon"].Value;

                        var point = new Models.RoutePoint(lat.ToDouble(), lon.ToDouble())
                        {
                            Name = match.Groups["id"].Value
                        };

                        // The point is added before its altitude is checked, so an
                        // OverflowException on the cast still leaves this point in the plan.
                        _plan.AddPoint(point);

                        // Find Max alt in waypoint list
                        var alt = match.Groups["alt"].Value.ToDouble();
                        // Same maximum-altitude rule as the legacy parser: starts at 0 and keeps
                        // the truncated highest value.
                        if (alt > cruisingAlt)
                        {
                            cruisingAlt = checked((int)alt);
                        }
                    }
                }
            }

            _plan.CruiseAlt = cruisingAlt;
        }
    }
}
