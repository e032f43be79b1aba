using BridaRia.Core.Config;

namespace BridaRia.Core.Web;

/// <summary>
/// Optional <c>[WEB]</c> section of cfgLocal.ini. Without it
/// <see cref="Enabled"/> is false and the agent runs standalone.
///
/// Fail-closed: an enabled section with a malformed server address
/// stops the agent instead of silently continuing.
/// </summary>
public sealed record WebSettings(
    string ServerUrl,
    string ReaderSerial,
    string Token,
    int SyncSeconds,
    int NightlyHour)
{
    public const string Section = "WEB";
    public const int DefaultSyncSeconds = 60;
    public const int DefaultNightlyHour = 3;

    private const int MinSyncSeconds = 15;
    private const int MaxSyncSeconds = 3600;

    public static readonly WebSettings Disabled = new("", "", "", DefaultSyncSeconds, DefaultNightlyHour);

    /// <summary>
    /// All three values must be non-empty. A section missing any of them runs standalone and is
    /// never validated.
    /// </summary>
    public bool Enabled => ServerUrl.Length > 0 && ReaderSerial.Length > 0 && Token.Length > 0;

    /// <summary>Where the agent keeps its data: the "datos" folder under the
    /// given application directory.</summary>
    public static string DataDirectory(string appDirectory) => Path.Combine(appDirectory, "datos");

    public static WebSettings Load(string appDirectory) =>
        FromIni(IniFile.Load(Path.Combine(appDirectory, "cfgLocal.ini")));

    public static WebSettings FromIni(IniFile ini)
    {
        if (!ini.HasSection(Section)) return Disabled;

        // The trailing "/" is removed because the client appends one to form BaseAddress.
        var server = ini.GetString(Section, "Servidor", "").Trim().TrimEnd('/');
        var settings = new WebSettings(
            server,
            ini.GetString(Section, "Lector", "").Trim(),
            ini.GetString(Section, "Token", "").Trim(),
            Numbers.Clamp(ini.GetInt(Section, "SegundosSincronizacion", DefaultSyncSeconds), MinSyncSeconds, MaxSyncSeconds),
            Numbers.Clamp(ini.GetInt(Section, "HoraResincronizacion", DefaultNightlyHour), 0, 23));

        if (settings.Enabled) ValidateServer(server);
        return settings;
    }

    private static void ValidateServer(string server)
    {
        // Only absolute URIs pass, so a bare host such as "example.org" without a scheme stops the
        // agent.
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri))
            throw new InvalidOperationException("[WEB] Servidor no es una dirección válida: " + server);
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp))
            throw new InvalidOperationException("[WEB] Servidor debe empezar con https:// (" + server + ")");
    }
}
