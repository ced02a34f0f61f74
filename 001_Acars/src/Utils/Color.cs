namespace Acars.Utils;

/// <summary>
/// Colours given as hex text, as the airline's config gives its theme colour.
/// </summary>
public static class Color
{
    /// <summary>
    /// Reads "#RRGGBB" or "#AARRGGBB", the '#' optional; other text throws a FormatException.
    /// </summary>
    public static System.Windows.Media.Color ConvertFromHex(string hex)
    {
        return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + hex.TrimStart('#'));
    }
}
