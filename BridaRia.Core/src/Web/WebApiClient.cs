using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BridaRia.Core.Web;

/// <summary>Call to WebApi fails (network, token, server).</summary>
public sealed class WebApiException : Exception
{
    public WebApiException(string message, bool isNetwork, Exception? inner = null)
        : base(message, inner) => IsNetwork = isNetwork;

    /// <summary>Server lost/unreachable — queue and retry later, not an
    /// error worth reporting.</summary>
    public bool IsNetwork { get; }
}

/// <summary>HTTPS JSON client for the server's endpoint <c>/api/huella/agente</c>.
/// Every call carries token+serial+action; some carry their own data.
///
/// TLS: HttpClient validates server certificates by default (and refuses
/// untrusted ones), so NEVER substitute an "accept everything"
/// validator here.</summary>
public sealed class WebApiClient : IWebApi, IDisposable
{
    private const string Endpoint = "/api/huella/agente";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly WebSettings _settings;

    public WebApiClient(WebSettings settings)
    {
        _settings = settings;
        _http = new HttpClient
        {
            BaseAddress = new Uri(settings.ServerUrl + "/"),
            Timeout = Timeout,
        };
        // ToString(3) gives three version parts, e.g. "BridaRia/1.2.3". Without an assembly
        // version the agent is "BridaRia/0".
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BridaRia/" +
            (typeof(WebApiClient).Assembly.GetName().Version?.ToString(3) ?? "0"));
    }

    public JsonElement Call(string action, IReadOnlyDictionary<string, object?>? data = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["sn"] = _settings.ReaderSerial,
            ["token"] = _settings.Token,
            ["accion"] = action,
        };
        // Caller data is merged last, so a key named sn, token or accion replaces the reader's own
        // value.
        if (data != null)
            foreach (var (k, v) in data) body[k] = v;

        string text;
        int status;
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = _http.PostAsync(Endpoint.TrimStart('/'), content).GetAwaiter().GetResult();
            status = (int)response.StatusCode;
            text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // Timeout counts as negligible
            throw new WebApiException("Sin conexión con " + _settings.ServerUrl + ": " + e.Message, true, e);
        }

        JsonElement root;
        // Clone keeps the returned element valid on its own. A non-JSON reply, such as a proxy
        // error page, is treated as a network failure so the call is retried later.
        try { root = JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException e) { throw new WebApiException($"El servidor contestó HTTP {status} sin JSON", true, e); }

        // HTTP error statuses are never “delivered”
        if (status is >= 200 and < 300 && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return root;
        var m = root.TryGetProperty("error", out var err) ? err.GetString() : null;
        // Only 5xx is retryable. 4xx answers and a 2xx without "ok": true are reported as real
        // errors.
        throw new WebApiException(m ?? $"El servidor contestó HTTP {status}", status >= 500);
    }

    /// <summary>GET on a site path (only relative to the server root). Returns null
    /// when the file isn't served or doesn't exist.</summary>
    public byte[]? Download(string path)
    {
        // Only root-relative paths: never an absolute/scheme URI (would escape BaseAddress).
        if (!path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)) return null;
        try
        {
            // Same relative-path rule as Call, so the server's path prefix is kept.
            using var response = _http.GetAsync(path.TrimStart('/')).GetAwaiter().GetResult();
            return response.IsSuccessStatusCode ? response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network failure: keep the WebApiException contract.
            throw new WebApiException("Sin conexión con " + _settings.ServerUrl + ": " + e.Message, true, e);
        }
    }

    public void Dispose() => _http.Dispose();
}
