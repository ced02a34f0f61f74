using System.IO;
using System.Security.Cryptography;
using AcarsLib.Enums;
using AcarsLib.Utils;

namespace Acars.Utils;

/// <summary>
/// The folders and files the program uses. All of them lie under RootPath: the program's own
/// folder, or another folder that a caller sets before anything is read or written.
/// </summary>
public static class Files
{
    public static AbsolutePath RootPath { get; set; } = new(AppContext.BaseDirectory);

    public static AbsolutePath ConfigPath => RootPath / "config";

    public static AbsolutePath AircraftConfigs => ConfigPath / "aircraft";

    public static AbsolutePath DataPath => RootPath / "data";

    public static AbsolutePath LogsPath => RootPath / "logs";

    public static AbsolutePath ProfilesPath => DataPath / "profiles";

    public static AbsolutePath MyDocuments => RootPath / "documents";

    public static void CreateDirectories()
    {
        foreach (var path in new[] { ConfigPath, AircraftConfigs, DataPath, LogsPath, MyDocuments, DataPath / "assets" })
        {
            Directory.CreateDirectory(path);
        }
    }

    public static AbsolutePath DatabaseFilePath(string name) => DataPath / name;

    /// <summary>
    /// The scenery database of one simulator.
    /// </summary>
    public static AbsolutePath GetSceneryDatabaseFilePath(SimType type) => DatabaseFilePath($"scenery_{(int)type}.db");

    /// <summary>
    /// Where an airline's downloaded image is kept: one folder per airline domain.
    /// </summary>
    public static AbsolutePath AssetsFilePath(string airlineUrl, string name) =>
        DataPath / "assets" / AcarsLib.Licensing.Utils.GetBaseDomain(airlineUrl) / name;

    /// <summary>
    /// MD5 of the file's contents as hex, or "" when it does not exist.
    /// </summary>
    public static string GetChecksum(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return "";
        }

        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(MD5.HashData(stream));
    }

    public static DirectoryInfo[] GetAllDirectoriesInPath(string path) => new DirectoryInfo(path).GetDirectories();

    /// <summary>
    /// The files directly in the folder; none when it does not exist.
    /// </summary>
    public static FileInfo[] GetFilesInDirectory(string path) =>
        Directory.Exists(path) ? new DirectoryInfo(path).GetFiles() : Array.Empty<FileInfo>();

    /// <summary>
    /// True when the name matches one of the patterns (* and ? wildcards, any case).
    /// </summary>
    public static bool IsExcluded(string name, IEnumerable<string> patterns) =>
        patterns != null && patterns.Any(p => name.EqualsWildcard(p, true));

    public static void CopyDirectory(string source, string destination, bool recursive)
    {
        Directory.CreateDirectory(destination);
        CopyFilesFromDirectoryToAnother(source, destination);
        if (!recursive)
        {
            return;
        }

        foreach (var dir in GetAllDirectoriesInPath(source))
        {
            CopyDirectory(dir.FullName, Path.Combine(destination, dir.Name), true);
        }
    }

    /// <summary>
    /// Copies the files directly in source into destination, overwriting any there.
    /// </summary>
    public static void CopyFilesFromDirectoryToAnother(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in GetFilesInDirectory(source))
        {
            file.CopyTo(Path.Combine(destination, file.Name), true);
        }
    }
}
