using System.ComponentModel;

namespace Acars.AirportDatabase;

/// <summary>
/// Scan modes for the MSFS airport database; the Description text is the label shown for each mode.
/// </summary>
public enum MsFsScanMode
{
    /// <summary>
    /// Normal scan of the airport database
    /// </summary>
    [Description("Native")]
    Native,

    /// <summary>
    /// Builds additional runways
    /// </summary>
    [Description("MakeRwys")]
    MakeRwys
}
