using System.Formats.Tar;
using System.IO.Compression;
using Acars.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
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
            Configuration.Values = new Config.Config();
        }
    }

    [Fact]
    public async Task DownloadedConfigIsUnpackedIntoTheConfigFolder()
    {
        var archive = new MemoryStream();
        await using (var gzip = new GZipStream(archive, CompressionLevel.Fastest, true))
        await using (var tar = new TarWriter(gzip))
        {
            var entry = new PaxTarEntry(TarEntryType.RegularFile, "aircraft/B738.xml")
            {
                DataStream = new MemoryStream("<Rules />"u8.ToArray())
            };
            await tar.WriteEntryAsync(entry);
        }

        var server = WebApplication.CreateSlimBuilder().Build();
        server.Urls.Add("http://127.0.0.1:0");
        server.MapGet("/release/config.tar.gz", () => Results.Bytes(archive.ToArray(), "application/gzip"));
        await server.StartAsync();
        try
        {
            await ConfigDownloader.DownloadConfig(server.Urls.First() + "/{env}/config.tar.gz");

            Assert.Equal("<Rules />", File.ReadAllText(Files.AircraftConfigs / "B738.xml"));
        }
        finally
        {
            await server.DisposeAsync();
            File.Delete(Files.AircraftConfigs / "B738.xml");
        }
    }
}
