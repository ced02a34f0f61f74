using System.Globalization;
using System.Runtime.CompilerServices;
using Acars.Database;
using Acars.Utils;

namespace Acars.Tests;

/// <summary>
/// Gives the test run a root folder of its own before any test starts: every file the program
/// writes (settings, database, config) lands there.
/// </summary>
internal static class TestRoot
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        Files.RootPath = Path.Combine(Path.GetTempPath(), $"acars-tests-{Guid.NewGuid():N}");
        Files.CreateDirectories();
        // The aircraft configs that ship with the program, as the output folder holds them.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "config", "aircraft")))
        {
            File.Copy(file, Files.AircraftConfigs / Path.GetFileName(file), true);
        }

        // Read once, by the first airport database Load of the run.
        File.WriteAllText(Files.AircraftConfigs / "AirportExclusions.xml", "<Exclusions><Airport ICAO=\"ZZ*\"/></Exclusions>");

        DatabaseConfig.ConfigureDatabase();
    }

    /// <summary>
    /// Runs a step on a system of another culture (a decimal comma, another calendar), then
    /// restores the current one.
    /// </summary>
    internal static void InCulture(string name, Action step)
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(name);
        try
        {
            step();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
