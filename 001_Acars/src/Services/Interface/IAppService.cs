using Acars.Models;

namespace Acars.Services.Interface;

/// <summary>
/// Application-wide loading state; LoadingError holds the reason when IsLoaded stays false.
/// </summary>
public interface IAppService
{
    /// <summary>
    /// Determine if all the resources have loaded
    /// </summary>
    public bool IsLoaded { get; set; }
    public string LoadingError { get; set; }

    /// <summary>
    /// Loads the settings and then the data collections
    /// </summary>
    Task Bootstrap();
    Settings LoadSettings();
    bool SettingsSaved();
    void SaveSettings(Settings settings);
    void CompleteApplicationConfigurationAfterLoad();
    Task LoadData();
    Task LoadNews();
    bool AreSettingsSaved();
}
