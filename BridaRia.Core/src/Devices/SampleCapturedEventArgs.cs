/*
 * Event data that carries one captured fingerprint image as PNG bytes, fixed at construction.
 */
using System;

namespace BridaRia.Core.Devices;

public sealed class SampleCapturedEventArgs : EventArgs
{
    public SampleCapturedEventArgs(byte[] imagePng) => ImagePng = imagePng;

    /// <summary>Imagen de la huella capturada.</summary>
    public byte[] ImagePng { get; }
}
