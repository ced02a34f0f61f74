/*
 * Groups the per-simulator settings for MSFS and X-Plane, both created with defaults.
 */
namespace Acars.Config;

public class SimConfig
{
    public MsFsConfig MsFs { get; set; } = new();
    public XPlaneConfig XPlane { get; set; } = new();
}
