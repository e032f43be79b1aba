using System.Text.Json;

namespace BridaRia.Core.Web;

/// <summary>
/// States of a fingerprint enrollment run from the web panel.
/// </summary>
public static class EnrollmentState
{
    public const string Capturing = "capturando";
    public const string Saved = "guardada";
    public const string Failed = "error";
    public const string Cancelled = "cancelada";
}

/// <summary>Calls to the web panel's API.</summary>
public interface IWebApi
{
    JsonElement Call(string action, IReadOnlyDictionary<string, object>? data = null);

    byte[] Download(string path);
}
