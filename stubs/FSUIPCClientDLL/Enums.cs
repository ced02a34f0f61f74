// Stand-in for the FSUIPC client library's airport enums (package FSUIPCClientDLL is not served
// here). FsSurface's names are spelled as MakeRwys' Runways.xml writes the surfaces.
namespace FSUIPC
{
    public enum FsSurface
    {
        Concrete,
        Grass,
        Water,
        Asphalt,
        Cement,
        Clay,
        Snow,
        Ice,
        Dirt,
        Coral,
        Gravel,
        Oil_treated,
        Steel_mats,
        Bituminous,
        Brick,
        Macadam,
        Planks,
        Sand,
        Shale,
        Tarmac,
        UNKNOWN
    }

    public enum FsApproachLights
    {
        None
    }

    public enum FsLightBrightness
    {
        None,
        Low,
        Medium,
        High
    }

    public enum FsVASILightInfo
    {
        None
    }

    public enum FsPatternDirection
    {
        Left,
        Right
    }

    public enum FsHelipadType
    {
        None
    }
}
