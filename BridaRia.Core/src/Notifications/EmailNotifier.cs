/*
 * Sends one access notice per call by serializing a four-key dictionary to JSON and posting it to
 * the mail web service URL from AccessSettings. NotifyAsync first rechecks IsEnabled, so calling
 * it while disabled does nothing. The subject and body both pass through Fill before they are
 * sent. A non-success status code only produces a warning in the log, while exceptions from the
 * post propagate to the caller, including cancellation through the token.
 */
using System.Net.Http.Json;
using BridaRia.Core.Config;
using BridaRia.Core.Domain;
using BridaRia.Core.Logging;

namespace BridaRia.Core.Notifications;

/// <summary>
/// Posts the entry notice as JSON to the configured mail web service. The subject and body
/// templates have their {socio}, {codigobarras} and {fecha} placeholders filled in.
/// </summary>
public sealed class EmailNotifier : IAccessNotifier
{
    /// <summary>
    /// Gives the month abbreviation in the {fecha} placeholder its Spanish form.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Spanish = System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    private readonly AccessSettings _settings;
    private readonly HttpClient _http;
    private readonly ILog _log;

    public EmailNotifier(AccessSettings settings, HttpClient http, ILog log)
    {
        _settings = settings;
        _http = http;
        _log = log;
    }

    public string Name => "Correo";

    /// <summary>
    /// All three must hold, so an empty URL or an empty recipient disables the notifier even when
    /// EmailEnabled is set.
    /// </summary>
    public bool IsEnabled => _settings.EmailEnabled
        && _settings.EmailWebServiceUrl.Length > 0
        && _settings.EmailTo.Length > 0;

    public async Task NotifyAsync(AccessResult result, CancellationToken cancellationToken)
    {
        if (!IsEnabled)
        {
            return;
        }

        // The keys are the web service's own contract and are sent exactly as written.
        var payload = new Dictionary<string, string>
        {
            ["ArchivoCfg"] = _settings.EmailSession,
            ["ToMail"] = _settings.EmailTo,
            ["Contenido"] = Fill(_settings.EmailBody, result),
            ["asunto"] = Fill(_settings.EmailSubject, result),
        };

        using var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(_settings.EmailWebServiceUrl, content, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _log.Warn($"Web service de correo respondió {(int)response.StatusCode}");
        }
    }

    /// <summary>
    /// Replacements are ordinal and case-sensitive, so a placeholder written as {Socio} stays
    /// unfilled, and a template with no placeholders passes through unchanged.
    /// </summary>
    private static string Fill(string template, AccessResult result) => template
        .Replace("{socio}", result.Member.Name, StringComparison.Ordinal)
        .Replace("{codigobarras}", result.Member.Code, StringComparison.Ordinal)
        .Replace("{fecha}", result.Timestamp.ToString(@"dd-MMM-yyyy HH:mm:ss", Spanish), StringComparison.Ordinal);
}
