// Stand-in for the program's update host (the publisher's server is not here). For any release
// type {env} it serves the appcast that the splash's update check reads, /{env}/appcast.xml, from
// the root folder's appcast.xml, and the archive that the config download unpacks,
// /{env}/config.tar.gz, packed on each request from the root folder's config folder.
using System.Formats.Tar;
using System.IO.Compression;

namespace UpdateHost;

public static class UpdateHostServer
{
    public static WebApplication Build(string root, string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);

        app.MapGet("/{env}/appcast.xml", () =>
            Results.Text(File.ReadAllText(Path.Combine(root, "appcast.xml")), "application/xml"));
        app.MapGet("/{env}/config.tar.gz", async () =>
        {
            var archive = new MemoryStream();
            await using (var gzip = new GZipStream(archive, CompressionLevel.Optimal, true))
            {
                await TarFile.CreateFromDirectoryAsync(Path.Combine(root, "config"), gzip, false);
            }

            return Results.Bytes(archive.ToArray(), "application/gzip");
        });
        return app;
    }
}
