using System;
using BridaRia.Core.Domain;

namespace BridaRia.Core.Devices;

/// <summary>Argumento del evento de estado del lector.</summary>
public sealed class ReaderStatusEventArgs : EventArgs
{
    /// <summary>
    /// Serial may be null. Both values are set once here, since the properties have no setters.
    /// </summary>
    public ReaderStatusEventArgs(ReaderEvent status, string? serial)
    {
        Status = status;
        Serial = serial;
    }

    /// <summary>Evento del lector.</summary>
    public ReaderEvent Status { get; }

    /// <summary>Serial del lector.</summary>
    public string? Serial { get; }
}
