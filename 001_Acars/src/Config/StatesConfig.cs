/*
 * State settings; holds the airport en-route distance, which defaults to 2.
 */
namespace Acars.Config;

public class StatesConfig
{
    public double AirportEnrouteDistance { get; set; } = 2;
}
