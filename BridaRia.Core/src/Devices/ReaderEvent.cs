namespace BridaRia.Core.Devices;

/// <summary>State changes reported by the fingerprint reader.</summary>
public enum ReaderEvent
{
    Connected,
    Disconnected,
    FingerTouched,
    FingerGone,
}
