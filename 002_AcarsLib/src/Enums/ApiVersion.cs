namespace AcarsLib.Enums
{
    /// <summary>
    /// Version of the airline's web API; V7, v7 and Version3 all name the current one.
    /// </summary>
    public enum ApiVersion
    {
        Default = 0,
        V7 = Default,
        v7 = Default,
        Version3 = Default,
        V1 = 1
    }
}
