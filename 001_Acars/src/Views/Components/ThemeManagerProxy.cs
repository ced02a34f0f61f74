using ModernWpf;

namespace Acars.Views.Components;

/// <summary>
/// The user's theme choice and the airline's accent colour, handed to the theme manager.
/// </summary>
public class ThemeManagerProxy
{
    public static ThemeManagerProxy Current { get; } = new();

    public System.Windows.Media.Color AccentColor
    {
        get => ThemeManager.Current.AccentColor ?? default;
        set => ThemeManager.Current.AccentColor = value;
    }

    public ApplicationTheme ActualApplicationTheme => ThemeManager.Current.ActualApplicationTheme;

    /// <summary>
    /// Default follows the Windows theme.
    /// </summary>
    public void UpdateApplicationTheme(UserTheme theme)
    {
        ThemeManager.Current.ApplicationTheme = theme switch
        {
            UserTheme.Light => ApplicationTheme.Light,
            UserTheme.Dark => ApplicationTheme.Dark,
            _ => null
        };
    }
}
