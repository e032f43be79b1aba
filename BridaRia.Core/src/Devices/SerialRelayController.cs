using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BridaRia.Core.Config;
using BridaRia.Core.Logging;

namespace BridaRia.Core.Devices;

/// <summary>
/// Abre la puerta, y en orden:
/// 1. Programa externo: se lanza IxverenPuerta.exe en la carpeta del programa y no
///    se usa el relé.
/// 2. Arduino: se corre java -jar PuertaArduino.jar; al cerrar solo se suelta el puerto.
/// 3. Con OpenRelayExe no se revisa el puerto al preparar.
/// 4. Si no, se escribe la orden en el puerto serial según el tipo de relé.
///
/// Con TiempoStop&gt;0 el pulso se reparte en una orden de abrir, la espera y una de
/// cerrar. Con TiempoStop=0 no se manda nada de cerrar.
///
/// Este componente avisa cuando algo no anda (puerto ocupado, puerto apagado, falta
/// el programa), sin frenar el acceso.
/// </summary>
public sealed class SerialRelayController : IRelayController
{
    /// <summary>Veces que se repite el pulso con el triple pulso activado.</summary>
    private const int TriplePassRepeats = 3;
    /// <summary>
    /// With triple pulse, three pulses with 500 ms gaps add 1000 ms before the TiempoStop wait
    /// begins.
    /// </summary>
    private const int TriplePassIntervalMs = 500;

    /// <summary>Lo que espera el cierre del Arduino antes de soltar el puerto.</summary>
    private const int ArduinoStopDelayMs = 300;

    /// <summary>Lo máximo que se espera a que se libere el puerto.</summary>
    private const int ReleaseTimeoutMs = 1_000;
    private const string ExternalProgram = "IxverenPuerta.exe";
    private const string ArduinoProgram = "PuertaArduino.jar";
    private const string ProblemPrefix = "PUERTA: ";

    private readonly AccessSettings _settings;
    private readonly ILog _log;
    private readonly Func<string, ISerialLine> _openLine;
    /// <summary>
    /// Guards _line. Every open, write and release of the port happens under this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one open pulse, with its TiempoStop wait and its close, run at a time. A second
    /// OpenAsync waits for all of it.
    /// </summary>
    private readonly SemaphoreSlim _pulse = new(1, 1);

    private ISerialLine? _line;
    private volatile bool _doorExpected;
    private volatile string _problem = "";

    public SerialRelayController(AccessSettings settings, ILog log)
        : this(settings, log, SerialPortLine.Open)
    {
    }

    public SerialRelayController(AccessSettings settings, ILog log, Func<string, ISerialLine> openLine)
    {
        _settings = settings;
        _log = new QuietLog(log);
        _openLine = openLine;

        // El programa externo y el Arduino también mueven la puerta: se espera puerta
        // desde el inicio.
        _doorExpected = settings.ExternalRelayProgram || settings.IsArduino;
    }

    /// <summary>Problema que muestra la pantalla; "" si la puerta anda.</summary>
    public string Problem => _problem;

    public bool IsDoorExpected => _doorExpected;

    /// <summary>Avisa cuando el problema cambia, para que la pantalla lo pinte.</summary>
    public event Action? ProblemChanged;

    /// <summary>El programa que lanza cuando la puerta es externa.</summary>
    private string ExternalProgramPath => Path.Combine(_settings.AppDirectory, ExternalProgram);

    /// <summary>El programa para las puertas de Arduino.</summary>
    private string ArduinoProgramPath => Path.Combine(_settings.AppDirectory, ArduinoProgram);

    /// <summary>
    /// For example, DoorComPort 3 gives "COM3".
    /// </summary>
    private string PortName => "COM" + _settings.DoorComPort;

    /// <summary>
    /// Never throws. Any failure becomes a Problem shown on screen, so startup continues without a
    /// working door.
    /// </summary>
    public void Prepare()
    {
        try
        {
            _log.Info("Puerta: " + Describe());

            if (_settings.ExternalRelayProgram)
            {
                HasProgram(ExternalProgramPath);
                return;
            }

            if (_settings.IsArduino)
            {
                HasProgram(ArduinoProgramPath);
                return;
            }

            if (_settings.OpenRelayExe)
            {
                return;
            }

            // El puerto se revisa una sola vez al empezar. Si está ocupado, lo dice aquí
            // y no cuando se quiere abrir.
            lock (_gate)
            {
                try
                {
                    EnsureLine();
                }
                catch (Exception ex)
                {
                    // The failed line is dropped so that the next attempt starts from a fresh
                    // open.
                    DropLine();
                    FailOnPort(ex, $"no se pudo abrir el puerto {PortName}");
                }
            }
        }
        catch (Exception ex)
        {
            Fail("REVISA SU CONFIGURACIÓN", "no se pudo preparar la puerta", ex);
        }
    }

    /// <summary>
    /// Returns true when at least one pulse went out, and the close does not affect the result. The
    /// close is still attempted after TiempoStop even if every pulse failed.
    /// </summary>
    public async Task<bool> OpenAsync()
    {
        await _pulse.WaitAsync().ConfigureAwait(false);
        try
        {
            bool sent = false;

            int repeats = _settings.TriplePass ? TriplePassRepeats : 1;

            for (int i = 0; i < repeats; i++)
            {
                // The OR keeps the result true once any repeat succeeds: fail, succeed, fail gives
                // true.
                sent |= PulseOpen();
                if (i < repeats - 1)
                {
                    await Task.Delay(TriplePassIntervalMs).ConfigureAwait(false);
                }
            }

            if (sent)
            {
                _log.Info("Puerta: orden de abrir enviada (" + Target() + ")");
            }

            if (_settings.StopMilliseconds > 0)
            {
                await Task.Delay(_settings.StopMilliseconds).ConfigureAwait(false);
                // The close runs while _pulse is still held, so no other open can land between
                // this open and its close. Example: triple pulse with TiempoStop 2000 closes about
                // 3000 ms after the first pulse.
                await CloseAsync().ConfigureAwait(false);
            }

            return sent;
        }
        finally
        {
            _pulse.Release();
        }
    }

    /// <summary>
    /// Never throws, and errors end up in Problem. With an external program nothing is sent.
    /// </summary>
    public async Task CloseAsync()
    {
        try
        {
            if (_settings.ExternalRelayProgram)
            {
                return;
            }

            if (_settings.IsArduino)
            {
                // En el Arduino no se manda orden de cierre: solo se suelta el puerto.
                await Task.Delay(ArduinoStopDelayMs).ConfigureAwait(false);
                lock (_gate)
                {
                    DropLine();
                }

                return;
            }

            Send(RelayCommands.Close(_settings.RelayType), "cerrar");
        }
        catch (Exception ex)
        {
            Fail("NO SE PUDO CERRAR", "falla inesperada al cerrar", ex);
        }
    }

    /// <summary>La orden de abrir, sea por programa, por puerto o por el Arduino.</summary>
    private bool PulseOpen()
    {
        // Never throws. A failure returns false and sets Problem.
        try
        {
            if (_settings.ExternalRelayProgram)
            {
                return Run(ExternalProgramPath, ExternalProgramPath, "");
            }

            if (_settings.IsArduino)
            {
                // The jar path is quoted so that a folder with spaces stays one argument.
                return Run(ArduinoProgramPath, ResolveJava(), "-jar \"" + ArduinoProgramPath + "\"");
            }

            return Send(RelayCommands.Open(_settings.RelayType), "abrir");
        }
        catch (Exception ex)
        {
            return Fail("NO SE PUDO ABRIR", "falla inesperada al abrir", ex);
        }
    }

    /// <summary>
    /// Manda la orden por el puerto. Si el puerto que estaba abierto dejó de
    /// responder, se abre de nuevo y se intenta otra vez.
    /// </summary>
    private bool Send(byte[] command, string action)
    {
        // The lock is held through the retry, so no other command can slip in between attempts.
        lock (_gate)
        {
            bool alreadyOpen = _line is not null && _line.IsOpen;

            while (true)
            {
                try
                {
                    EnsureLine().Write(command);
                    // A successful write clears any earlier door problem.
                    SetProblem("");
                    return true;
                }
                catch (Exception retryable) when (alreadyOpen)
                {
                    DropLine();
                    alreadyOpen = false;
                    _log.Warn($"Puerta: {PortName} dejó de responder ({retryable.Message}); se abre de nuevo");
                }
                catch (Exception ex)
                {
                    DropLine();
                    return FailOnPort(ex, $"la orden de {action} no salió por {PortName}");
                }
            }
        }
    }

    /// <summary>
    /// The caller must hold _gate. If opening throws, _line stays null and the next call tries
    /// again.
    /// </summary>
    private ISerialLine EnsureLine()
    {
        if (_line is not null && _line.IsOpen)
        {
            return _line;
        }

        DropLine();
        _line = _openLine(PortName);

        // La puerta quedó conectada.
        _doorExpected = true;
        return _line;
    }

    /// <summary>
    /// Suelta el puerto sin quedarse esperando: si el cierre no termina a tiempo,
    /// se sigue sin esperarlo para no trabar el programa entero.
    /// </summary>
    private void DropLine()
    {
        // _line is cleared before the release starts, so even if the release hangs, the next
        // EnsureLine opens a new line.
        ISerialLine? line = _line;
        _line = null;

        if (line is null)
        {
            return;
        }

        // This is a background thread, so a stuck release never keeps the process alive at exit.
        Thread releaser = new(() => Release(line))
        {
            IsBackground = true,
            Name = "Puerta: cierre de puerto"
        };
        releaser.Start();

        // DropLine runs under _gate, so this wait can hold the lock for up to 1 s.
        if (releaser.Join(ReleaseTimeoutMs))
        {
            return;
        }

        _log.Warn($"Puerta: {PortName} no terminó de cerrar; se sigue sin esperarlo. " +
            "Mientras no termine, el puerto puede aparecer como ocupado: si sigue así, cierra y vuelve a abrir el programa");
    }

    /// <summary>
    /// Swallows errors because it runs on its own thread, where an unhandled exception would end
    /// the process.
    /// </summary>
    private void Release(ISerialLine line)
    {
        try
        {
            line.Dispose();
        }
        catch (Exception ex)
        {
            _log.Warn("Puerta: el puerto no cerró bien: " + ex.Message);
        }
    }

    /// <summary>El programa separado, escondido, sin ventana.</summary>
    private bool Run(string program, string fileName, string arguments)
    {
        // program is the file that must exist, and fileName is what gets started. For Arduino they
        // differ: the jar is checked and java is launched.
        if (!HasProgram(program))
        {
            return false;
        }

        // The process is not waited on. Disposing the Process object only releases its handle, and
        // the program keeps running.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            SetProblem("");
            return true;
        }
        catch (Exception ex)
        {
            string name = Path.GetFileName(fileName);
            return Fail("NO SE PUDO EJECUTAR " + name.ToUpperInvariant(), $"no se pudo ejecutar {fileName}", ex);
        }
    }

    private bool HasProgram(string path)
    {
        if (File.Exists(path))
        {
            return true;
        }

        return Fail("FALTA " + Path.GetFileName(path).ToUpperInvariant(), $"no existe el programa de puerta {path}");
    }

    /// <summary>
    /// Access denied or a timeout means the port exists, so a door is expected. Other errors leave
    /// the flag as it was.
    /// </summary>
    private bool FailOnPort(Exception ex, string detail)
    {
        if (ex is UnauthorizedAccessException or TimeoutException)
        {
            // el puerto está pero lo tiene otro programa, o no contesta
            _doorExpected = true;
        }

        return Fail(PortProblem(ex), detail, ex);
    }

    /// <summary>
    /// Always returns false so callers can return its result directly. Example screen text:
    /// "PUERTA: COM3 NO RESPONDE".
    /// </summary>
    private bool Fail(string onScreen, string detail, Exception? exception = null)
    {
        _log.Error("Puerta: " + detail, exception);
        SetProblem(ProblemPrefix + onScreen);
        return false;
    }

    /// <summary>Guarda el problema y avisa a quien pinta la pantalla; sin cambio, no avisa.</summary>
    private void SetProblem(string problem)
    {
        // Skipping unchanged text avoids repainting the screen on every successful pulse.
        if (_problem == problem)
        {
            return;
        }

        _problem = problem;

        // A failing handler is logged, not rethrown, so a screen error never stops the door.
        try
        {
            ProblemChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _log.Warn("Puerta: la pantalla no pudo mostrar el estado de la puerta: " + ex.Message);
        }
    }

    /// <summary>Lo que muestra la pantalla en mayúsculas: ocupado o que no responde.</summary>
    private string PortProblem(Exception ex) => ex switch
    {
        UnauthorizedAccessException => PortName + " OCUPADO POR OTRO PROGRAMA",
        TimeoutException => PortName + " NO RESPONDE",
        _ => PortName + " NO DISPONIBLE"
    };

    /// <summary>
    /// Example: "relé tipo 1 en COM3".
    /// </summary>
    private string Target() => _settings.ExternalRelayProgram ? ExternalProgram
        : _settings.IsArduino ? ArduinoProgram
        : $"relé tipo {_settings.RelayType} en {PortName}";

    private string Describe()
    {
        if (_settings.ExternalRelayProgram)
        {
            return "programa externo " + ExternalProgramPath;
        }

        if (_settings.IsArduino)
        {
            return "Arduino, java -jar " + ArduinoProgramPath;
        }

        string pulse = _settings.StopMilliseconds > 0
            ? $"orden de cierre a los {_settings.StopMilliseconds} ms"
            : "sin orden de cierre (TiempoStop=0)";

        return Target() + ", " + pulse + (_settings.TriplePass ? ", triple pulso" : "");
    }

    /// <summary>
    /// JAVA_HOME\bin\java.exe is used only if that file exists. Otherwise the bare name "java" is
    /// left for the system to find.
    /// </summary>
    private string ResolveJava()
    {
        try
        {
            string? home = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrWhiteSpace(home))
            {
                string javaExe = Path.Combine(home, "bin", "java.exe");
                if (File.Exists(javaExe))
                {
                    return javaExe;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Puerta: JAVA_HOME no se pudo usar (" + ex.Message + "); se usa el java del PATH");
        }

        return "java";
    }

    /// <summary>
    /// The line is released under the lock so that no write is in progress while it closes.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            DropLine();
        }

        _pulse.Dispose();
    }
}
