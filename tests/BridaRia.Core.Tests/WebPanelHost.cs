using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BridaRia.Core.Web;
using BridaRia.WebPanel;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace BridaRia.Core.Tests;

/// <summary>The web panel stand-in started in-process on free loopback ports, fresh for one test.</summary>
public sealed class WebPanelHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HttpClient _http = new();

    private WebPanelHost(WebApplication app)
    {
        _app = app;
        State = app.Services.GetRequiredService<PanelState>();
        Certificate = app.Services.GetRequiredService<X509Certificate2>();
        // Each First throws if the started app bound no address with that scheme, so both the http
        // and the https entries passed at start must stay.
        HttpUrl = app.Urls.First(url => url.StartsWith("http:", StringComparison.Ordinal));
        HttpsUrl = app.Urls.First(url => url.StartsWith("https:", StringComparison.Ordinal));
    }

    public PanelState State { get; }
    public X509Certificate2 Certificate { get; }
    public string HttpUrl { get; }
    public string HttpsUrl { get; }

    /// <summary>The station's [WEB] settings for the reader listed in panel.json.</summary>
    public WebSettings Settings => new(HttpUrl, "LECTOR-1", "demo-token", WebSettings.DefaultSyncSeconds, WebSettings.DefaultNightlyHour);

    public static async Task<WebPanelHost> StartAsync()
    {
        // Port 0 lets the system pick a free port for each scheme, so tests running together do
        // not collide.
        var app = PanelApp.Build(["--urls", "http://127.0.0.1:0;https://127.0.0.1:0"]);
        // The app must be started before the constructor runs, because the constructor reads the
        // bound addresses from Urls.
        await app.StartAsync();
        return new WebPanelHost(app);
    }

    /// <summary>A call to the staff's panel, as the gym's staff would make it.</summary>
    public async Task<JsonElement> PanelAsync(string path, object body)
    {
        using var response = await _http.PostAsJsonAsync(HttpUrl + path, body);
        // A non-success status throws here, before the body is read as JSON.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
