/*
 * Holds application-wide settings with defaults: the release channel, update and config download
 * switches with their URL templates, the storage location and the nested database settings.
 */
using System;

namespace Acars.Config;

public class AppConfig
{
    /// <summary>
    /// Environment mirrors ReleaseType and fills the {env} placeholder in the URLs
    /// below.
    /// </summary>
    public string Environment => ReleaseType;
    public string ReleaseType { get; set; } = "release";
    public bool CheckForUpdates { get; set; } = true;
    public string UpdateUrl { get; set; } = "https://updates.example/{env}/appcast.xml";
    public string ConfigUrl { get; set; } = "https://updates.example/{env}/config.tar.gz";
    public bool DownloadConfig { get; set; } = true;
    public bool SendStartupRequestOnResume { get; set; } = true;
    public bool UsePrepar3dFamilyDetection { get; set; } = true;
    public string StorageLocation { get; set; } = "Local";
    public DatabaseConfig Database { get; set; } = new();
    
    public bool IsRelease()
    {
        // Only the exact lowercase values "release" and "prod" count as a release, because the
        // comparison is ordinal and case-sensitive, so "Release" or "beta" return false.
        return (ReleaseType == "release" || ReleaseType == "prod");
    }
}
