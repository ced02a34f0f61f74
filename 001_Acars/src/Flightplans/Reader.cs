using System;
using System.IO;
using Acars.Flightplans.Parsers;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using NLog;

namespace Acars.Flightplans
{
    /// <summary>
    /// Picks the parser for a flight plan type and reads the plan with it.
    /// </summary>
    public class Reader
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The parsers take the airports from the plan itself, so the database is not read here.
        /// </summary>
        public Reader(AirportDatabase.AirportDatabase airportDatabase)
        {
        }

        /// <summary>
        /// Throws NotSupportedException for a type no parser reads (the .pln plans).
        /// </summary>
        public Models.FlightPlan ParseFlightPlan(FlightPlanType type, StreamReader stream)
        {
            AbstractFlightPlanParser parser = type switch
            {
                FlightPlanType.SimBrief or FlightPlanType.VmsAcars => new SimbriefParser(),
                FlightPlanType.Xplane => new XPlaneParser(),
                _ => throw new NotSupportedException($"No parser for {type.Description()} flight plans")
            };

            var plan = new Models.FlightPlan { FlightPlanType = type, LoadedFromFile = true };
            parser.Run(ref plan, stream);
            Log.Info($"Flight plan read, type={type}, points={plan.Points.Count}");
            return plan;
        }
    }
}
