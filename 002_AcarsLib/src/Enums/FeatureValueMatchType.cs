namespace AcarsLib.Enums
{
    /// <summary>
    /// How a feature's reading is compared with its configured values: equal to one of them, beyond
    /// the first, or within the half-open range of the first two.
    /// </summary>
    public enum FeatureValueMatchType
    {
        None,
        Exact,
        GreaterThen,
        GreaterThenOrEqual,
        LessThen,
        LessThenOrEqual,
        Range
    }
}
