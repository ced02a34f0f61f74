/*
 * Light flags as powers of two, so any set of lights combines into one short value.
 */
using System;

namespace Acars.SimClient.FsuipcClient {
    [Flags]
    public enum LightState : short
    {
        None = 0,
        Nav = 1,
        Beacon = 2,
        Landing = 4,
        Taxi = 8,
        Strobes = 16,
        Instr = 32,
        Recog = 64,
        Wing = 128,
        Logo = 256,
        Cabin = 512
    }
}
