using AcarsLib.Enums.Extensions;
using System.ComponentModel;

namespace AcarsLib.Enums
{
    public enum States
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

        [Description("Landed")] Landed,

        [Description("Taxi In")] TaxiIn,

        [Description("Arrived")] Arrived,

        [Description("Cancelled")] Cancelled,
        
        [Description("Filed")] Filed
    }
}
