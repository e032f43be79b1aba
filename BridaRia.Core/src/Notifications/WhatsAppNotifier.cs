using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BridaRia.Core.Config;
using BridaRia.Core.Data;
using BridaRia.Core.Domain;
using BridaRia.Core.Logging;

namespace BridaRia.Core.Notifications;

/// <summary>
/// Avisa por WhatsApp al socio cuando pasa, con un mensaje de la plantilla aprobada que se
/// envía por la API de Twilio. No se avisa a los empleados ni a quien no tiene un celular válido.
/// </summary>
public sealed class WhatsAppNotifier : IAccessNotifier
{
    // Un celular mexicano tiene 10 números; por eso a quien tiene más o menos, o ninguno, no se le avisa.
    private const int PhoneLength = 10;

    private readonly AccessSettings _settings;
    private readonly IAccessRepository _repo;
    private readonly HttpClient _http;
    private readonly ILog _log;

    public WhatsAppNotifier(AccessSettings settings, IAccessRepository repo, HttpClient http, ILog log) =>
        (_settings, _repo, _http, _log) = (settings, repo, http, log);

    public string Name => "WhatsApp";

    /// <summary>
    /// Enabled only when the switch is on, both credentials are non-empty and the URL is absolute
    /// HTTPS. Otherwise NotifyAsync returns without sending, so the Basic credentials never go over
    /// plain HTTP.
    /// </summary>
    public bool IsEnabled =>
        _settings.WhatsAppEnabled
        && _settings.TwilioAccountSid.Length > 0
        && _settings.TwilioAuthToken.Length > 0
        && Uri.TryCreate(_settings.TwilioUrl, UriKind.Absolute, out var tw) && tw.Scheme == Uri.UriSchemeHttps;

    public async Task NotifyAsync(AccessResult result, CancellationToken cancellationToken)
    {
        if (!IsEnabled || result.Member.IsEmployee)
        {
            return;
        }

        var phone = _repo.GetMemberPhone(result.Member.IdSocio, result.Member.IdSucursal);
        // Only the length is checked. The number must be exactly PhoneLength characters, and a
        // missing number skips the notice.
        if (phone is null || phone.Length != PhoneLength)
        {
            return; // sin celular no hay nadie a quien avisar
        }

        // Keys "1" and "2" fill the template's numbered variables: the member's name first, the
        // partner name second.
        var contentVariables = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["1"] = result.Member.Name,
            ["2"] = _settings.PartnerName
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, _settings.TwilioUrl);
        var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(_settings.TwilioAccountSid + ":" + _settings.TwilioAuthToken));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["To"] = "whatsapp:+" + _settings.CountryCode + phone,
            ["From"] = "whatsapp:+" + _settings.WhatsAppFrom,
            ["ContentSid"] = _settings.WhatsAppContentSid,
            ["ContentVariables"] = contentVariables
        });

        // A non-success status is only logged and does not throw. Errors and cancellation raised
        // by SendAsync still reach the caller.
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _log.Warn($"Twilio respondió {(int)response.StatusCode} al avisar a {result.Member.Code}");
        }
    }
}
