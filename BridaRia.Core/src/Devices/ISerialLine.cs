namespace BridaRia.Core.Devices;

/// <summary>A serial link to a relay module, abstracted so the protocol logic is testable.</summary>
public interface ISerialLine : IDisposable
{
    bool IsOpen { get; }

    /// <summary>Writes raw bytes to the module.</summary>
    void Write(byte[] data);
}
