using System.IO;
using System.Formats.Tar;
using System.IO.Compression;
using NLog;

namespace Acars.Utils;

/// <summary>
/// Fetches the latest aircraft configs and config files as a .tar.gz.
/// </summary>
public static class ConfigDownloader
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Downloads the archive at url ({env} is the release type) and unpacks it into ConfigPath,
    /// overwriting the files it holds. A failure is logged and the files on disk are kept.
    /// </summary>
    public static async Task DownloadConfig(string url)
    {
        url = url.Replace("{env}", Configuration.Values.App.Environment);
        try
        {
            await using var archive = new MemoryStream(await HttpRequests.Client.GetByteArrayAsync(url));
            await using var tar = new GZipStream(archive, System.IO.Compression.CompressionMode.Decompress);
            Directory.CreateDirectory(Files.ConfigPath);
            await TarFile.ExtractToDirectoryAsync(tar, Files.ConfigPath, true);
            Log.Info("Downloaded config from " + url);
        }
        catch (Exception e)
        {
            Log.Error($"Could not download config from {url}: {e.Message}");
        }
    }
}
