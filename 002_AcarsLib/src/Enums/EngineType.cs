namespace AcarsLib.Enums
{
    /// <summary>
    /// Engine type as the simulators number it (FSUIPC offset 0x0609, MSFS ENGINE TYPE); the
    /// clients' spellings are aliases.
    /// </summary>
    public enum EngineType
    {
        Piston = 0,
        Jet = 1,
        None = 2,
        Helo = 3,
        Heli = Helo,
        Rocket = 4,
        TurboProp = 5,
        Prop = TurboProp,
        Electric = 6
    }
}
