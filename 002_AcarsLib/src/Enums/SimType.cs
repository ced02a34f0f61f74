using System.ComponentModel;

namespace AcarsLib.Enums
{
    /// <summary>
    /// The simulator flown. The files spell one simulator several ways; those spellings are
    /// aliases of one value. The settings list picks MSFS, X-Plane, FSX, FS9 or Prepar3D; the
    /// client switch (FSX, P3Dv4, P3Dv5) and the feature switch (P3DSP2PRO, P3DV4, P3DV5) name
    /// the FSUIPC simulators three ways, so those names share the three FSUIPC values.
    /// </summary>
    public enum SimType
    {
        [Description("None")] None = 0,
        Unknown = None,

        [Description("MSFS")] Msfs = 1,
        MSFS = Msfs,
        MSFS2020 = Msfs,
        FlightSimulator = Msfs,

        [Description("X-Plane")] XPlane = 2,
        Xplane = XPlane,
        XPLANE = XPlane,
        XPLANE12 = XPlane,
        XPlane11 = XPlane,
        Xp11 = XPlane,
        X_PLANE = XPlane,
        XPUIPC = XPlane,

        [Description("FSX")] FSX = 3,
        Fsx = FSX,
        P3DSP2PRO = FSX,

        [Description("FS9")] FS9 = 4,
        Fs9 = FS9,
        P3Dv4 = FS9,
        P3DV4 = FS9,

        [Description("Prepar3D")] Prepar3D = 5,
        Prepar3d = Prepar3D,
        PrepareD3d = Prepar3D,
        P3D = Prepar3D,
        P3Dv5 = Prepar3D,
        P3DV5 = Prepar3D
    }
}
