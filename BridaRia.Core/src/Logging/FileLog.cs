using System;
using System.IO;
using System.Text;

namespace BridaRia.Core.Logging;

/// <summary>
/// Escribe en un archivo por día dentro de la carpeta indicada.
/// </summary>
public sealed class FileLog : ILog
{
    private readonly string _directory;
    private readonly object _gate = new();

    public FileLog(string directory)
    {
        _directory = directory;
        // Creating the folder at construction means a path that cannot be created fails here, not
        // on every write.
        Directory.CreateDirectory(directory);
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} :: {exception}");

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        // The file name carries the day as yyyyMMdd, so writes move to a new file at midnight.
        var path = Path.Combine(_directory, $"huella-{DateTime.Now:yyyyMMdd}.log");

        // The lock orders appends within this instance so lines from different threads do not
        // interleave. Other instances are not covered.
        lock (_gate)
        {
            try
            {
                File.AppendAllText(path, line, Encoding.UTF8);
            }
            catch (Exception)
            {
                // si ni siquiera se puede escribir el log, no hay a dónde más reportarlo
            }
        }
    }
}

/// <summary>
/// Envoltura que se traga también los errores de escritura del log, para que nunca estorben.
/// </summary>
public sealed class QuietLog : ILog
{
    /// <summary>
    /// Wraps any ILog, because other implementations may throw where FileLog does not.
    /// </summary>
    private readonly ILog _inner;

    public QuietLog(ILog inner) => _inner = inner;

    public void Info(string message) => Quietly(() => _inner.Info(message));

    public void Warn(string message) => Quietly(() => _inner.Warn(message));

    public void Error(string message, Exception? exception = null) => Quietly(() => _inner.Error(message, exception));

    private static void Quietly(Action write)
    {
        try
        {
            write();
        }
        catch (Exception)
        {
            // registrar jamás debe matar al llamador
        }
    }
}
