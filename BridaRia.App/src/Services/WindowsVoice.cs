using System.Globalization;
using System.Speech.Synthesis;
using BridaRia.Core.Logging;

namespace BridaRia.App.Services;

/// <summary>
/// Speaks the invitation to renew with the Windows speech engine.
///
/// <see cref="Speak"/> returns immediately and the voice keeps speaking in the background.
///
/// A missing Spanish voice degrades to sound only rather than stopping the application.
/// </summary>
public sealed class WindowsVoice : IDisposable
{
    private const string PreferredCulture = "es-MX";
    private const string SpanishLanguage = "es";

    private readonly SpeechSynthesizer _synthesizer;
    private readonly VoiceInfo _voice;
    private readonly CultureInfo _culture;
    private readonly ILog _log;

    private bool _failureLogged;

    private WindowsVoice(SpeechSynthesizer synthesizer, VoiceInfo voice, ILog log)
    {
        _synthesizer = synthesizer;
        _voice = voice;
        // A voice that reports no culture still gets prompts built in es-MX.
        _culture = voice.Culture ?? CultureInfo.GetCultureInfo(PreferredCulture);
        _log = log;

        // This handler is removed in Dispose.
        _synthesizer.SpeakCompleted += OnSpeakCompleted;
    }

    /// <summary>e.g. <c>Microsoft Sabina Desktop (es-MX)</c>.</summary>
    public string Description => _voice.Name + " (" + _culture.Name + ")";

    /// <summary>
    /// <paramref name="preferredName"/> is an exact voice name or a fragment of one and comes
    /// from <c>cfgLocal.ini</c>; a name that is not installed falls back to the first Spanish
    /// voice rather than to silence.
    /// </summary>
    public static WindowsVoice? TryCreate(string preferredName, int rate, ILog log)
    {
        // Declared outside the try so the catch can dispose a synthesizer created before a later
        // step threw.
        SpeechSynthesizer? synthesizer = null;
        try
        {
            synthesizer = new SpeechSynthesizer();

            // Disabled voices are left out of both the choice and the warning list.
            var installed = synthesizer.GetInstalledVoices()
                .Where(v => v.Enabled)
                .Select(v => v.VoiceInfo)
                .ToList();

            var voice = Choose(installed, preferredName, log);
            if (voice is null)
            {
                var list = installed.Count == 0 ? "ninguna" : string.Join(", ", installed.Select(v => v.Name + " " + v.Culture?.Name));
                log.Warn($"Windows no tiene una voz en español (voces instaladas: {list}): la invitación a renovar queda solo con sonido");
                synthesizer.Dispose();
                return null;
            }

            synthesizer.SelectVoice(voice.Name);
            synthesizer.Rate = rate;
            synthesizer.SetOutputToDefaultAudioDevice();
            return new WindowsVoice(synthesizer, voice, log);
        }
        catch (Exception ex)
        {
            synthesizer?.Dispose();
            log.Error("No se pudo preparar la voz de Windows: la invitación a renovar queda solo con sonido", ex);
            return null;
        }
    }

    private static VoiceInfo? Choose(IReadOnlyList<VoiceInfo> installed, string preferredName, ILog log)
    {
        // A blank or whitespace name skips straight to the Spanish search.
        var wanted = preferredName.Trim();
        if (wanted.Length > 0)
        {
            // An exact name beats a fragment; a fragment takes the first voice in installed order
            // that contains it.
            var exact = installed.FirstOrDefault(v => v.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                        ?? installed.FirstOrDefault(v => v.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                return exact;
            }

            log.Warn($"La voz '{wanted}' (Voz en cfgLocal.ini) no está instalada en Windows; se busca otra en español");
        }

        // A voice named in the config wins even if it is not Spanish; only this fallback is
        // limited to es-MX first, then any Spanish culture such as es-ES.
        return installed.FirstOrDefault(v => string.Equals(v.Culture?.Name, PreferredCulture, StringComparison.OrdinalIgnoreCase))
               ?? installed.FirstOrDefault(v => string.Equals(v.Culture?.TwoLetterISOLanguageName, SpanishLanguage, StringComparison.OrdinalIgnoreCase));
    }

    /// <param name="delay">Silence before the sentence. A new call while an older one is
    /// still being read interrupts it.</param>
    public void Speak(string text, TimeSpan delay)
    {
        try
        {
            // Cancelling first makes the new sentence replace an older one instead of queueing
            // behind it.
            _synthesizer.SpeakAsyncCancelAll();

            var prompt = new PromptBuilder(_culture);
            // A zero or negative delay adds no break.
            if (delay > TimeSpan.Zero)
            {
                prompt.AppendBreak(delay);
            }

            prompt.AppendText(text);
            _synthesizer.SpeakAsync(prompt);
        }
        catch (Exception ex)
        {
            LogFailure(ex);
        }
    }

    public void Cancel()
    {
        try
        {
            _synthesizer.SpeakAsyncCancelAll();
        }
        catch (Exception ex)
        {
            LogFailure(ex);
        }
    }

    /// <remarks>
    /// Cancelling an utterance is normal, so that must not surface as an error.
    /// </remarks>
    private void OnSpeakCompleted(object? sender, SpeakCompletedEventArgs e)
    {
        if (e.Error is not null && !e.Cancelled && e.Error is not OperationCanceledException)
        {
            LogFailure(e.Error);
        }
    }

    private void LogFailure(Exception ex)
    {
        // Only the first failure in this instance's lifetime is logged, so a broken voice does not
        // write an error on every access.
        if (_failureLogged)
        {
            return;
        }

        _failureLogged = true;
        _log.Error($"La voz {Description} falló; los accesos siguen con su sonido", ex);
    }

    public void Dispose()
    {
        // Unsubscribing first keeps the completions raised by the cancel below from reaching this
        // instance while it is being disposed.
        _synthesizer.SpeakCompleted -= OnSpeakCompleted;
        _synthesizer.SpeakAsyncCancelAll();
        _synthesizer.Dispose();
    }
}
