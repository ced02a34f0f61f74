using AirlineApi;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Acars.Tests;

/// <summary>
/// The airline web API stand-in, started in-process on a free loopback port with its own data
/// file.
/// </summary>
public sealed class AirlineApiFixture : IAsyncLifetime
{
    public const string ApiKey = "test-api-key";

    private WebApplication _app;

    public string Url { get; private set; }

    public async Task InitializeAsync()
    {
        _app = AirlineApiServer.Build(Path.Combine(AppContext.BaseDirectory, "data.json"), "http://127.0.0.1:0");
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
