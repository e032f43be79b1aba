namespace BridaRia.Core.Devices;

/// <summary>
/// Opens and closes the door relay.
/// </summary>
public interface IRelayController : IDisposable
{
    /// <summary>
    /// The event carries no value, so handlers read Problem to see the new state.
    /// </summary>
    event Action? ProblemChanged;

    /// <summary>Current failure description, or empty when the last operation went through.</summary>
    string? Problem { get; }

    /// <summary>True while a turnstile is expected to sense the member's passage.</summary>
    bool IsDoorExpected { get; }

    void Prepare();

    /// <summary>Opens the door. Returns false when the hardware could not be driven.</summary>
    Task<bool> OpenAsync();

    Task CloseAsync();
}
