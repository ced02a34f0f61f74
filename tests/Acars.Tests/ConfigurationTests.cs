/*
 * Checks that Configuration.Init merges config.json with config.local.json from the program's root
 * folder. Also checks that ConfigDownloader fetches and unpacks a config archive from an
 * in-process update host, after which a rule named by id loads. Both tests delete the files they
 * write, and the first resets the static Values, so later tests see the defaults.
 */
using Acars.Models;
using Acars.Rules;
using Acars.Utils;
using UpdateHost;
using Xunit;

namespace Acars.Tests;

[Collection("settings database")]
public class ConfigurationTests
{
    [Fact]
    public void LocalConfigOverridesTheShippedOne()
    {
        File.WriteAllText(Files.RootPath / "config.json",
            """{ "Config": { "App": { "ReleaseType": "beta" }, "Logger": { "Level": "Warn" } } }""");
        // The local file sets only Logger.Level, so merging is per key: Debug replaces Warn while
        // ReleaseType keeps "beta".
        File.WriteAllText(Files.RootPath / "config.local.json", """{ "Config": { "Logger": { "Level": "Debug" } } }""");
        try
        {
            Configuration.Init();

            Assert.Equal("beta", Configuration.Values.App.ReleaseType);
            Assert.Equal("Debug", Configuration.Values.Logger.Level);
        }
        finally
        {
            File.Delete(Files.RootPath / "config.json");
            File.Delete(Files.RootPath / "config.local.json");
            // Values is static, so it is reset for the tests that follow.
            Configuration.Values = new Config.Config();
        }
    }

    [Fact]
    public async Task DownloadedConfigIsUnpackedIntoTheConfigFolderAndItsRuleLoads()
    {
        var host = UpdateHostServer.Build(Path.Combine(AppContext.BaseDirectory, "host"), "http://127.0.0.1:0");
        await host.StartAsync();
        try
        {
            // The {env} placeholder is passed unreplaced for the downloader to fill.
            await ConfigDownloader.DownloadConfig(host.Urls.First() + "/{env}/config.tar.gz");

            Assert.True(File.Exists(Files.ConfigPath / "config.remote.json"));
            var rules = new RulesCollection(null);
            rules.LoadRules(new RuleCollection { new() { RemoteId = "LIGHTS_BEACON" } });
            // The rule loads only if the archive put LIGHTS_BEACON.lua under the rules folder,
            // which the cleanup then removes.
            Assert.Equal(1, rules.Count);
        }
        finally
        {
            await host.DisposeAsync();
            File.Delete(Files.ConfigPath / "config.remote.json");
            File.Delete(Files.ConfigPath / "rules" / "LIGHTS_BEACON.lua");
        }
    }
}
