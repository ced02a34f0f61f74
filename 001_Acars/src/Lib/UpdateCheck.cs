using System.Net.Http;
using System.Xml.Linq;
using NLog;

namespace Acars.Lib;

/// <summary>
/// Looks in the appcast for a newer version of the program.
/// </summary>
public class UpdateCheck
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    private readonly AppConfig _appConfig;

    public UpdateCheck(AppConfig appConfig)
    {
        _appConfig = appConfig;
    }

    /// <summary>
    /// True when the appcast at Values.App.UpdateUrl ({env} is the release type) lists a newer
    /// version; beta items count only when the pilot takes beta updates. Off when
    /// CheckForUpdates is off; a failure is logged and gives false.
    /// </summary>
    public bool CheckForUpdate()
    {
        if (!Configuration.Values.App.CheckForUpdates)
        {
            return false;
        }

        try
        {
            var url = Configuration.Values.App.UpdateUrl.Replace("{env}", Configuration.Values.App.Environment);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var appcast = XDocument.Parse(http.GetStringAsync(url).GetAwaiter().GetResult());

            var current = ParseVersion(Utils.Version.GetVersion());
            var newest = appcast.Descendants("item")
                .Where(i => _appConfig.UpdateCheckBeta || (string)i.Element(Sparkle + "channel") != "beta")
                .Select(i => (string)i.Element(Sparkle + "version") ?? (string)i.Element("enclosure")?.Attribute(Sparkle + "version"))
                .Select(ParseVersion)
                .Where(v => v != null)
                .Max();

            if (newest == null || current == null || newest <= current)
            {
                return false;
            }

            Log.Info($"Update available: {newest} (running {current})");
            return true;
        }
        catch (Exception e)
        {
            Log.Error("Update check failed: " + e.Message);
            return false;
        }
    }

    private static System.Version ParseVersion(string text)
    {
        var numbers = new string((text ?? "").TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
        return System.Version.TryParse(numbers, out var version) ? version : null;
    }
}
