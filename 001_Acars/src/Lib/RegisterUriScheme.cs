/*
 * Writes keys under the current user's Software\Classes so that a vmsacars link starts this
 * executable with the link as its argument; any failure is only logged.
 */
using Microsoft.Win32;
using NLog;

namespace Acars.Lib;

/// <summary>
/// Registers the program for the links that AppArgs parses (vmsacars:bid/ID, vmsacars:flight/ID),
/// for the current user.
/// </summary>
public static class RegisterUriScheme
{
    private const string Scheme = "vmsacars";
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public static void Register()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var exe = Environment.ProcessPath;
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            key.SetValue("", "URL:ACARS link");
            // An empty URL Protocol value is what marks the key as a link scheme.
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            // The shell puts the link in place of %1, and the quotes keep paths with spaces whole.
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception e)
        {
            Log.Error("Could not register the link scheme: " + e.Message);
        }
    }
}
