/*
 * Abstracts a fingerprint reader behind one interface. Callers load templates and start or stop
 * it, and they receive reader status, captured samples and identification progress and results
 * through events. Enrollment runs asynchronously and returns template bytes.
 */
using BridaRia.Core.Domain;

namespace BridaRia.Core.Devices;

/// <summary>
/// SDK-neutral fingerprint service shared by the lector and simulated implementations.
/// </summary>
public interface IFingerprintService : IDisposable
{
    bool IsAvailable { get; }
    string Description { get; }

    event EventHandler<ReaderStatusEventArgs> ReaderStatusChanged;
    event EventHandler<SampleCapturedEventArgs> SampleCaptured;
    event EventHandler<IdentificationProgressEventArgs> IdentificationProgress;
    event EventHandler<IdentificationCompletedEventArgs> IdentificationCompleted;

    void Start();
    void Stop();
    void Reset();
    void LoadTemplates(IReadOnlyList<FingerprintTemplateRecord> templates);
    Task<byte[]> EnrollAsync(IProgress<EnrollmentProgress> progress, CancellationToken cancellationToken);
}
