/*
 * Logging settings: a level name defaulting to "Info" and a trace sample rate defaulting to 0.75.
 */
namespace Acars.Config;

public class LogConfig
{
    public string Level { get; set; } = "Info";
    public double TraceSampleRate { get; set; } = 0.75;
}
