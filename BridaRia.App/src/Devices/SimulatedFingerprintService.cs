using BridaRia.Core.Devices;
using BridaRia.Core.Domain;

namespace BridaRia.App.Devices;

/// <summary>
/// Stands in for the reader on machines without a DigitalPersona device or its SDK.
/// It can also be triggered on demand to rehearse the full flow.
/// </summary>
public sealed class SimulatedFingerprintService : IFingerprintService, IDisposable
{
    /// <summary>How long the fake reader "works" before declaring victory.</summary>
    private const int ScanDelayMs = 350;

    private const int CompareDelayMs = 14;

    /// <summary>
    /// A real database is searched to the end (a non-match visits every template),
    /// so the simulator pretends to do the same, with at least this many comparisons.
    /// </summary>
    private const int MinimumComparisons = 24;

    /// <summary>Why no real reader is in use; reported as the description.</summary>
    private readonly string _reason;

    private int _busy;

    private readonly Random _random = new();

    public SimulatedFingerprintService(string reason) => _reason = reason;

    private IReadOnlyList<FingerprintTemplateRecord> _templates = Array.Empty<FingerprintTemplateRecord>();

    public bool IsAvailable => true;
    public string Description => _reason;

    /// <summary>Members the simulator can pick from when no templates are loaded.</summary>
    public Func<IReadOnlyList<Member>>? FallbackMembers { get; set; }

    public event EventHandler<ReaderStatusEventArgs>? ReaderStatusChanged;
    public event EventHandler<SampleCapturedEventArgs>? SampleCaptured;
    public event EventHandler<IdentificationProgressEventArgs>? IdentificationProgress;
    public event EventHandler<IdentificationCompletedEventArgs>? IdentificationCompleted;

    /// <summary>
    /// It only reports Connected with serial "SIM"; Reset does the same.
    /// </summary>
    public void Start() => ReaderStatusChanged?.Invoke(this, new ReaderStatusEventArgs(ReaderEvent.Connected, "SIM"));
    public void Stop() { }

    public void Reset() => Start();

    public void LoadTemplates(IReadOnlyList<FingerprintTemplateRecord> templates) => _templates = templates;

    public Task<byte[]?> EnrollAsync(IProgress<EnrollmentProgress> progress, CancellationToken cancellationToken)
    {
        // Enrollment always ends with null, after reporting 0 done and 4 remaining.
        progress.Report(new EnrollmentProgress(0, 4, null, "El simulador no puede registrar huellas reales"));
        return Task.FromResult<byte[]?>(null);
    }

    /// <summary>Simulates a finger swipe. <paramref name="known"/> picks whether it belongs to a registered member.</summary>
    public void SimulateScan(bool known = true)
    {
        // One simulated scan at a time; calls made during one are ignored.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;

        Task.Run(async () =>
        {
            try
            {
                var match = known ? PickMatch() : null;
                ReaderStatusChanged?.Invoke(this, new ReaderStatusEventArgs(ReaderEvent.FingerTouched, "SIM"));
                await Task.Delay(ScanDelayMs).ConfigureAwait(false);
                SampleCaptured?.Invoke(this, new SampleCapturedEventArgs(null));

                // With 5 templates loaded, total is still 24.
                var total = Math.Max(_templates.Count, MinimumComparisons);
                // A non-match walks every template; a match stops at a random index from 1 to
                // total.
                var stopAt = match is null ? total : _random.Next(1, total + 1);

                // The bound is inclusive, so stopAt + 1 reports go out, and a non-match ends on a
                // report equal to total.
                for (var i = 0; i <= stopAt; i++)
                {
                    IdentificationProgress?.Invoke(this, new IdentificationProgressEventArgs(i, total));
                    await Task.Delay(CompareDelayMs).ConfigureAwait(false);
                }

                // The elapsed time counts only the comparisons: 24 steps give 336 ms, and the scan
                // delay is not included.
                IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(match, TimeSpan.FromMilliseconds(stopAt * CompareDelayMs), false));
                ReaderStatusChanged?.Invoke(this, new ReaderStatusEventArgs(ReaderEvent.FingerGone, "SIM"));
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        });
    }

    private FingerprintTemplateRecord? PickMatch()
    {
        if (_templates.Count > 0) return _templates[_random.Next(_templates.Count)];

        // Nobody has a finger enrolled yet. Reuse a member we already know about so
        // the flow can still be rehearsed end to end (the simulator never reads the
        // template bytes).
        var members = FallbackMembers?.Invoke();
        if (members is not null && members.Count > 0)
        {
            // The simulator never reads the template bytes, so an empty array is enough.
            return new FingerprintTemplateRecord(members[_random.Next(members.Count)], Array.Empty<byte>());
        }

        return null;
    }

    public void Dispose()
    {
    }
}
