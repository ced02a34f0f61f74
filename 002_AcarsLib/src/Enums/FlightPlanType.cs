using System.ComponentModel;

namespace AcarsLib.Enums
{
    /// <summary>
    /// Flight plan formats the reader understands.
    /// </summary>
    public enum FlightPlanType
    {
        [Description("vmsACARS")] VmsAcars,
        [Description("Prepar3D")] Prepar3d,
        [Description("X-Plane")] Xplane,
        [Description("SimBrief")] SimBrief,
        JSON_sbapi = SimBrief
    }
}
