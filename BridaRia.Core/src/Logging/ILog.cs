namespace BridaRia.Core.Logging;

/// <summary>Appends lines to the daily log. Logging must never interrupt the access flow.</summary>
public interface ILog
{
    void Info(string message);
    void Warn(string message);
    /// <summary>
    /// The exception is optional, and Error(message) alone is valid.
    /// </summary>
    void Error(string message, Exception? exception = null);
}
