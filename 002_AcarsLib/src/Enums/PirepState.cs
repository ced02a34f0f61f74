/*
 * Lists the flight report phases in declaration order, numbered from 0 at NotRunning, each with a
 * display label in a Description attribute.
 */
using AcarsLib.Enums.Extensions;
using System.ComponentModel;

namespace AcarsLib.Enums
{
    public enum PirepState
    {
        [Description("Not Running")] NotRunning,

        [Description("Initialized")] Initialized,

        [Description("Boarding")] Boarding,

        [Description("Pushback")] Pushback,

        [Description("Taxi Out")] TaxiOut,

        [Description("Takeoff")] Takeoff,

        [Description("Enroute")] Enroute,

        [Description("Approach")] Approach,

        [Description("Final")] Final,

        /// <summary>
        /// FinalApproach shares Final's value, so Landed is numbered Final plus one, and the two
        /// names cannot be told apart at runtime.
        /// </summary>
        FinalApproach = Final,

        [Description("Landed")] Landed,

        [Description("Taxi In")] TaxiIn,

        [Description("Arrived")] Arrived,

        /// <summary>
        /// Ended shares Arrived's value, so Cancelled continues from Arrived plus one. ToString on
        /// such a value may return either name.
        /// </summary>
        Ended = Arrived,

        [Description("Cancelled")] Cancelled,
        
        [Description("Filed")] Filed,

        [Description("Paused")] Paused,

        [Description("Resuming")] Resuming,

        [Description("Awaiting Resume")] AwaitingResume
    }
}
