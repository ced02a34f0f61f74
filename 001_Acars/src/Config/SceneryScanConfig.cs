/*
 * Scenery scan tuning: runway size multipliers, plus the count and NM radius used for nearby
 * airports.
 */
namespace Acars.Config;

public class SceneryScanConfig
{
    public double RunwayWidthMultiplier { get; set; } = 1.001;
    public double RunwayLengthMultiplier { get; set; } = 1.001;
    public int AirportClosebyCount { get; set; } = 5;
    public int AirportCloseByNM { get; set; } = 20;
}
