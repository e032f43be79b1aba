namespace BridaRia.Core.Devices;

/// <summary>Una muestra capturada durante el registro.</summary>
public sealed record EnrollmentProgress(int SampleIndex, int SamplesRemaining, byte[]? ImagePng, string Status);
