using System;

namespace BridaRia.Core.Devices;

public sealed class IdentificationProgressEventArgs : EventArgs
{
    /// <summary>
    /// Values are stored unchecked. Nothing enforces that Current stays within Total or that either
    /// is non-negative.
    /// </summary>
    public IdentificationProgressEventArgs(int current, int total)
    {
        Current = current;
        Total = total;
    }

    /// <summary>Usuarios ya revisados.</summary>
    public int Current { get; }

    /// <summary>Usuarios que hay que revisar.</summary>
    public int Total { get; }
}
