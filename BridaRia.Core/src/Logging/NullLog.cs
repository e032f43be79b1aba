namespace BridaRia.Core.Logging;

/// <summary>Descarta los mensajes. Útil en pruebas y mientras no hay dónde escribir.</summary>
public sealed class NullLog : ILog
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NullLog Instance = new();

    public void Info(string message)
    {
    }

    public void Warn(string message)
    {
    }

    public void Error(string message, System.Exception? exception = null)
    {
    }
}
