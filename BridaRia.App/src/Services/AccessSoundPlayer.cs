using System.IO;
using System.Media;
using Core = BridaRia.Core;

namespace BridaRia.App.Services;

/// <summary>
/// Reproduce los sonidos de acceso y acompaña la invitación a renovar con una voz del sistema.
///
/// Para que una falla del audio no deje a nadie sin entrar, cada error se anota en el registro
/// y la app sigue funcionando sin voz; en el peor caso suenan los avisos de Windows.
/// </summary>
public sealed class AccessSoundPlayer : IDisposable
{
    /// <summary>Carpeta junto al programa que se llena con los .wav del gimnasio.</summary>
    public const string FolderName = "sonidos";

    /// <summary>Clave para no repetir en el registro el error del aviso de Windows.</summary>
    private const string WindowsSoundKey = "(aviso de Windows)";

    private readonly Core.Sounds.SoundLibrary _library;
    private readonly Core.Voice.RenewalVoiceScript _script;
    private readonly WindowsVoice? _voice;
    private readonly Core.Logging.ILog _log;
    private readonly bool _enabled;

    /// <summary>El sonido en curso: <see cref="SoundPlayer"/> corta al anterior al empezar uno nuevo.</summary>
    private SoundPlayer? _current;

    /// <summary>
    /// Holds the files already reported as unplayable, plus WindowsSoundKey, ignoring letter case;
    /// Add returns false for repeats, so each one is logged only once.
    /// </summary>
    private readonly HashSet<string> _failed = new(StringComparer.OrdinalIgnoreCase);

    public AccessSoundPlayer(Core.Config.AccessSettings settings, Core.Logging.ILog log)
    {
        _enabled = settings.SoundEnabled;
        _log = log;
        _library = LoadLibrary(Path.Combine(settings.AppDirectory, FolderName), log);

        Core.Voice.SpokenNames names = new(settings.Pronunciations);
        _script = new Core.Voice.RenewalVoiceScript(names, null);

        if (!_enabled)
        {
            log.Info("Sonidos apagados (Sonido=0 en cfgLocal.ini)");
            // Returning here leaves _voice null and RenewalVoiceHold at zero, although the library
            // is still loaded.
            return;
        }

        if (_library.Count == 0)
        {
            log.Warn($"No hay archivos .wav en la carpeta '{FolderName}': se usan los avisos de Windows");
        }
        else
        {
            log.Info($"Sonidos cargados: {_library.Describe()}");
        }

        _voice = CreateVoice(settings, names, log);
        if (_voice is not null)
        {
            RenewalVoiceHold = Core.Voice.VoiceTiming.HoldFor(settings.VoiceRate);
        }
    }

    /// <summary>
    /// Cuánto conviene mantener un resultado en pantalla mientras se habla la invitación a
    /// renovar; cero si no hay voz.
    /// </summary>
    public TimeSpan RenewalVoiceHold { get; }

    private static Core.Sounds.SoundLibrary LoadLibrary(string directory, Core.Logging.ILog log)
    {
        try
        {
            return Core.Sounds.SoundLibrary.Load(directory, null);
        }
        catch (Exception ex)
        {
            // Una carpeta ilegible no puede impedir el acceso: se sigue sin sonidos propios
            log.Error($"No se pudo leer la carpeta de sonidos '{directory}'", ex);
            return Core.Sounds.SoundLibrary.Empty();
        }
    }

    private static WindowsVoice? CreateVoice(Core.Config.AccessSettings settings, Core.Voice.SpokenNames names, Core.Logging.ILog log)
    {
        if (!settings.RenewalVoice)
        {
            log.Info("Voz para invitar a renovar apagada (VozRenovar=0 en cfgLocal.ini)");
            return null;
        }

        // A null voice makes Play(result) pass no announcement, so renewals get only their sound.
        WindowsVoice? voice = WindowsVoice.TryCreate(settings.VoiceName, settings.VoiceRate, log);
        if (voice is not null)
        {
            // Empty when no name has its own pronunciation, so the log line then ends after the
            // rate.
            string own = names.OwnCount > 0 ? $"; {names.OwnCount} nombres con pronunciación propia" : "";
            log.Info($"Voz para invitar a renovar: {voice.Description}, velocidad {settings.VoiceRate}{own}");
        }

        return voice;
    }

    /// <summary>Reproduce el sonido de un acceso y, si la marca era de renovación, lo acompaña con la voz.</summary>
    public void Play(Core.Domain.AccessResult result) =>
        Play(Core.Sounds.SoundCues.For(result), _voice is null ? null : _script.For(result));

    /// <summary>Reproduce un sonido del catálogo sin voz.</summary>
    public void Play(Core.Sounds.SoundCue cue) => Play(cue, null);

    /// <summary>
    /// La voz se programa tras el sonido que haya sonado; si no sonó ningún archivo, el retraso
    /// se calcula sin duración.
    /// </summary>
    private void Play(Core.Sounds.SoundCue cue, string? announcement)
    {
        if (!_enabled)
        {
            return;
        }

        // Any voice still pending from an earlier scan is cancelled so it does not speak over this
        // result, even when this call brings no announcement.
        _voice?.Cancel();

        string? played = PlayCue(cue);

        if (announcement is not null)
        {
            _voice?.Speak(announcement, Core.Voice.VoiceTiming.DelayAfter(played is null ? null : Core.Sounds.WavFile.Duration(played)));
        }
    }

    /// <summary>Toca el siguiente sonido del evento y devuelve el archivo que sonó, o null si sonó el aviso de Windows.</summary>
    private string? PlayCue(Core.Sounds.SoundCue cue)
    {
        string? file = _library.Next(cue);
        if (file is null)
        {
            // No file for this cue, so the Windows alert plays instead: Hand for Denied, Asterisk
            // for every other cue.
            PlayFallback(cue);
            return null;
        }

        try
        {
            SoundPlayer player = new(file);
            player.Play();
            // The previous player is released only after the new one has started, so if
            // construction or Play throws, _current keeps the earlier player and the failed one is
            // never stored.
            _current?.Dispose();
            _current = player;
            return file;
        }
        catch (Exception ex)
        {
            // Un WAV corrupto no puede dejar a la gente fuera
            if (_failed.Add(file))
            {
                _log.Error($"No se pudo reproducir '{Path.GetFileName(file)}'; se usan los avisos de Windows", ex);
            }

            PlayFallback(cue);
            return null;
        }
    }

    /// <summary>
    /// Lo que suena sin archivo: el aviso de Windows, asociado también al evento.
    /// El error no se repite en cada marca.
    /// </summary>
    private void PlayFallback(Core.Sounds.SoundCue cue)
    {
        try
        {
            (cue == Core.Sounds.SoundCue.Denied ? SystemSounds.Hand : SystemSounds.Asterisk).Play();
        }
        catch (Exception ex)
        {
            if (_failed.Add(WindowsSoundKey))
            {
                _log.Error("No se pudo reproducir el aviso de Windows", ex);
            }
        }
    }

    public void Dispose()
    {
        _current?.Dispose();
        // Cleared so a second Dispose does not dispose the same player again.
        _current = null;
        _voice?.Dispose();
    }
}
