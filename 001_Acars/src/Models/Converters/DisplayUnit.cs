namespace Acars.Models.Converters;

/// <summary>
/// Units the screens show.
/// </summary>
public enum DisplayUnit
{
    Metric
}
