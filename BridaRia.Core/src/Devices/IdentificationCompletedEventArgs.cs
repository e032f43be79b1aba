using System;
using BridaRia.Core.Domain;

namespace BridaRia.Core.Devices;

public sealed class IdentificationCompletedEventArgs : EventArgs
{
    /// <summary>
    /// badQuality defaults to false, so a caller that omits it reports a normal-quality sample. A
    /// null match with false means there was no match.
    /// </summary>
    public IdentificationCompletedEventArgs(FingerprintTemplateRecord? match, TimeSpan elapsed, bool badQuality = false)
    {
        Match = match;
        Elapsed = elapsed;
        BadQuality = badQuality;
    }

    /// <summary>Huella con la que se identificó. Es nulo si no hubo coincidencia.</summary>
    public FingerprintTemplateRecord? Match { get; }

    public TimeSpan Elapsed { get; }

    /// <summary>Verdadero si la huella era de baja calidad.</summary>
    public bool BadQuality { get; }
}
