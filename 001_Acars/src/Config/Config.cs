/*
 * Root settings object grouping the app, logging, aircraft, scenery, states and sim sections, each
 * created with its defaults so none starts null.
 */
namespace Acars.Config;

public class Config
{
    public AppConfig App { get; set; } = new();
    public LogConfig Logger { get; set; } = new();
    public AircraftConfig Aircraft { get; set; } = new();
    public SceneryScanConfig Scenery { get; set; } = new();
    public StatesConfig States { get; set; } = new();
    public SimConfig Sim { get; set; } = new();
}
