using AcarsLib.Enums;

namespace Acars.Config;

public class AircraftConfig
{
    /// <summary>
    /// Gets the amount of fuel to start each engine, based on the type of engine of the aircraft.
    /// Various amounts of fuel should be supplied based on the engine type.
    /// </summary>
    public double GetFuelStartForEngineType(EngineType type)
    {
        // Electric and rocket engines use the jet start amount. None and unknown types need no
        // fuel.
        return type switch
        {
            EngineType.Piston => PistonEngineFuelToStart,
            EngineType.Jet => JetEngineFuelToStart,
            EngineType.None => 0,
            EngineType.Electric => JetEngineFuelToStart,
            EngineType.Rocket => JetEngineFuelToStart,
            EngineType.TurboProp => TurboPropEngineFuelToStart,
            _ => 0d
        };
    }

    public double PistonEngineFuelToStart { get; set; } = 2;
    public double TurboPropEngineFuelToStart { get; set; } = 2;
    public double JetEngineFuelToStart { get; set; } = 3;
}
