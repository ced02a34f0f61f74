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
    /// The theme in use: the one last handed to the theme manager.
    /// </summary>
    public UserTheme Theme { get; private set; }

    /// <summary>
    /// Default follows the Windows theme.
    /// </summary>
    public void UpdateApplicationTheme(UserTheme theme)
    {
        Theme = theme;
        ThemeManager.Current.ApplicationTheme = theme switch
        {
            UserTheme.Light => ApplicationTheme.Light,
            UserTheme.Dark => ApplicationTheme.Dark,
            _ => null
        };
    }
}
