namespace AcarsLib.Enums
{
    /// <summary>
    /// How often simulator data is sampled; DataRates gives the milliseconds of each.
    /// </summary>
    public enum DataInterval
    {
        Normal,
        Reduced,
        Increased,
        Extreme,
        Slow
    }
}
