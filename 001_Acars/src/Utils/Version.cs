using System.Reflection;

namespace Acars.Utils;

public static class Version
{
    /// <summary>
    /// The program's version, as its assembly is stamped.
    /// </summary>
    public static string GetVersion() =>
        typeof(Version).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(Version).Assembly.GetName().Version?.ToString();
}
