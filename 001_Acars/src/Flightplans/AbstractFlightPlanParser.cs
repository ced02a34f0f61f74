using System.IO;

namespace Acars.Flightplans
{
    /// <summary>
    /// A flight plan format: Run fills the plan from the stream.
    /// </summary>
    public abstract class AbstractFlightPlanParser
    {
        public abstract void Run(ref Models.FlightPlan plan, StreamReader stream);
    }
}
