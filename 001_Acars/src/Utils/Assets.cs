using System.IO;
namespace Acars.Utils;

/// <summary>
/// An airline's downloaded images, kept at Files.AssetsFilePath.
/// </summary>
public static class Assets
{
    public static void DeleteAsset(string airlineUrl, string name)
    {
        var path = Files.AssetsFilePath(airlineUrl, name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
