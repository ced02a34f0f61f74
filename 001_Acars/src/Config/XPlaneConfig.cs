/*
 * X-Plane settings; holds the plugin version string, which defaults to "1.4.0".
 */
namespace Acars.Config;

public class XPlaneConfig
{
    public string PluginVersion { get; set; } = "1.4.0";
}
