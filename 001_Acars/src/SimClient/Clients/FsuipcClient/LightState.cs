/*
 * Bit flags for aircraft lights, one bit each in a short, so lights combine: Nav | Beacon is 3,
 * and Cabin at bit 9 is 512.
 */
#region

using Acars.Utils;
using AcarsLib.Enums;
using FSUIPC;

#endregion

namespace Acars.SimClient.Clients.FsuipcClient;

[Flags]
public enum LightState : short
{
    None = 0,
    Nav = 1 << 0,
    Beacon = 1 << 1,
    Landing = 1 << 2,
    Taxi = 1 << 3,
    Strobes = 1 << 4,
    Instr = 1 << 5,
    Recog = 1 << 6,
    Wing = 1 << 7,
    Logo = 1 << 8,
    Cabin = 1 << 9
}
