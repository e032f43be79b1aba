/*
 * Wraps the DPUruNet fingerprint SDK as an IFingerprintService. It opens the first reader the SDK
 * lists and keeps one asynchronous capture armed while capture is wanted. Each good sample goes
 * either to a pending enrollment session or to a background search of in-memory template
 * galleries. Start and Stop set _wanted under _gate and then arm or disarm, and a 30-second timer
 * re-arms a capture that is wanted but not running. Capture failures release the reader so that
 * the timer can attach it again. LoadTemplates swaps in DP and ANSI galleries that Identify
 * snapshots, and _identifying admits one search at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DPUruNet;
using BridaRia.Core;
using BridaRia.Core.Devices;
using BridaRia.Core.Domain;
using BridaRia.Core.Logging;

namespace BridaRia.App.Devices;

/// <summary>
/// Driver for DigitalPersona U.are.U readers using the SDK 3.x (DPUruNet).
/// </summary>
/// <remarks>
/// Any failure while loading DPUruNet (missing U.are.U 3.x runtime or native library)
/// is converted into "driver not available" so the rest of the application can keep working.
/// </remarks>
public sealed class UareUFingerprintService : IFingerprintService, IDisposable
{
    // Bounds the window in which a dead capture would go unnoticed.
    private static readonly TimeSpan WatchdogPeriod = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan CaptureTimeoutGrace = TimeSpan.FromSeconds(5);

    // Identification progress is reported every 8 comparisons.
    private const int ProgressStep = 8;
    /// <summary>
    /// Number of accepted samples after which an enrollment that still has no template clears its
    /// samples and starts over.
    /// </summary>
    private const int MaxEnrollmentSamples = 10;

    /// <summary>
    /// Top of the probability scale that thresholds are expressed on; the constructor divides it by
    /// the false-accept denominator.
    /// </summary>
    private const int ProbabilityOne = 0x7fffffff;

    private readonly ILog _log;
    /// <summary>
    /// Guards the reader handle, the _armed, _wanted, _disposed and _startFailures flags, and the
    /// two gallery references; Arm, Disarm, AttachReader and ReleaseReader expect their callers to
    /// hold it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Guards only the _enrollment reference and is held just long enough to read or swap it,
    /// separately from _gate.
    /// </summary>
    private readonly object _enrollGate = new();
    /// <summary>
    /// A comparison counts as a match when its score is below this value; for example, a
    /// denominator of 100000 gives 2147483647 / 100000 = 21474, and any denominator below 1000 is
    /// raised to 1000, giving 2147483.
    /// </summary>
    private readonly int _identifyThreshold;
    /// <summary>
    /// Chooses ANSI formats for enrollment extraction and the final template; when false, DP
    /// pre-registration and registration formats are used.
    /// </summary>
    private readonly bool _storeAnsi;
    /// <summary>
    /// Periodic timer that calls Watchdog to reattach and re-arm a capture that has stopped.
    /// </summary>
    private readonly System.Threading.Timer _watchdog;

    /// <summary>
    /// Owned while a reader is attached and disposed by ReleaseReader together with the reader.
    /// </summary>
    private ReaderCollection? _readers;
    private Reader? _reader;
    private bool _opened;
    /// <summary>
    /// True only after CaptureAsync succeeded or reported the device busy; cleared by Disarm,
    /// ReleaseReader and a canceled capture.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// Set by Start and cleared by Stop and Dispose; Arm, the watchdog and the canceled-capture
    /// path re-arm only while it is true.
    /// </summary>
    private bool _wanted;
    private bool _disposed;
    /// <summary>
    /// 0 or 1, read and written only through Interlocked; 1 while an identification task is
    /// running.
    /// </summary>
    private int _identifying;
    /// <summary>
    /// Consecutive arm or capture failures; only the first logs and raises Disconnected, and a
    /// later successful arm with a nonzero count raises Connected and resets it.
    /// </summary>
    private int _startFailures;
    private string _serial = "";

    /// <summary>
    /// Gallery objects are replaced whole, never changed in place, so a reader that copied the
    /// references under _gate keeps a consistent set.
    /// </summary>
    private Gallery _dpGallery = Gallery.Empty;
    private Gallery _ansiGallery = Gallery.Empty;
    /// <summary>
    /// The session that currently receives captures, or null when captures go to identification.
    /// </summary>
    private EnrollmentSession? _enrollment;

    private UareUFingerprintService(int farDenominator, bool storeAnsi, ILog log)
    {
        _log = log;
        _storeAnsi = storeAnsi;
        // A 1-in-n FAR is a false-accept probability of (2^31 - 1) / n.
        _identifyThreshold = ProbabilityOne / Math.Max(1000, farDenominator);
        // The first tick comes after 30 seconds and then every 30 seconds; Safely keeps an
        // exception in the callback from escaping the timer thread and only logs it.
        _watchdog = new System.Threading.Timer(_ => Safely(Watchdog, "el vigilante del lector U.are.U"),
            null, WatchdogPeriod, WatchdogPeriod);
    }

    /// <summary>Creates the driver, or returns <c>null</c> when no usable reader/SDK exists.</summary>
    public static UareUFingerprintService? TryCreate(int farDenominator, bool storeAnsi, bool requireReader, ILog log)
    {
        // The filtered exception types cover a missing or wrong-bitness SDK and are logged as
        // warnings, while any other failure is logged as an error; both paths return null, so the
        // caller sees no driver instead of an exception.
        try
        {
            return Create(farDenominator, storeAnsi, requireReader, log);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException
                                        or TypeInitializationException or FileNotFoundException
                                        or EntryPointNotFoundException)
        {
            // BadImageFormatException: a 64-bit process, or missing 32-bit dependencies.
            log.Warn($"U.are.U SDK 3.x no disponible (falta el RTE 3.x de DigitalPersona, x86): {ex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            log.Error("No se pudo inicializar el U.are.U SDK 3.x", ex);
            return null;
        }
    }

    // Kept out of line so that a missing/mismatched DPUruNet.dll fails while this method is
    // compiled, inside the try above, and degrades to "no driver" instead of crashing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static UareUFingerprintService? Create(int farDenominator, bool storeAnsi, bool requireReader, ILog log)
    {
        // Constructing the service starts the watchdog timer even before any reader is attached.
        var service = new UareUFingerprintService(farDenominator, storeAnsi, log);

        // When a reader is not required, the service is returned without one, and Arm or the
        // watchdog tries to attach it later.
        if (!service.AttachReader() && requireReader)
        {
            // Dispose stops the timer and releases any reader collection that AttachReader left
            // behind.
            service.Dispose();
            log.Info("U.are.U SDK 3.x instalado pero sin lector reconocido por el SDK 3.x");
            return null;
        }

        return service;
    }

    /// <summary>
    /// Written by AttachReader, Arm and the capture callback; true after a reader opened or a
    /// capture was armed, and false after any failure of either.
    /// </summary>
    public bool IsAvailable { get; private set; }

    /// <summary>
    /// The serial number is appended only after a reader has been opened and reported one.
    /// </summary>
    public string Description => string.IsNullOrEmpty(_serial)
        ? "DigitalPersona U.are.U (SDK 3)"
        : $"DigitalPersona U.are.U (SDK 3) {_serial}";

    /// <summary>
    /// Raised synchronously on the capture path for FingerTouched and FingerGone, and on a
    /// thread-pool thread for Connected and Disconnected.
    /// </summary>
    public event EventHandler<ReaderStatusEventArgs>? ReaderStatusChanged;

    public event EventHandler<SampleCapturedEventArgs>? SampleCaptured;

    public event EventHandler<IdentificationProgressEventArgs>? IdentificationProgress;

    public event EventHandler<IdentificationCompletedEventArgs>? IdentificationCompleted;

    public void Start()
    {
        // _wanted is set before Arm so that Arm does not return early, and it also lets the
        // watchdog keep re-arming afterwards.
        lock (_gate)
        {
            _wanted = true;
            Arm();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Clearing _wanted first stops the watchdog and the canceled-capture path from arming
            // the reader again.
            _wanted = false;
            Disarm();
        }
    }

    public void Reset()
    {
        // CompareExchange with equal values is an atomic read; while a search is running the
        // method returns without resetting anything, so the caller has to call it again.
        if (Interlocked.CompareExchange(ref _identifying, 0, 0) != 0)
        {
            _log.Info("Reinicio del lector pospuesto hasta terminar la búsqueda en curso");
            return;
        }

        lock (_gate)
        {
            // After Dispose the reader is never reattached.
            if (_disposed)
            {
                return;
            }

            Disarm();
            ReleaseReader();
            // With the counter at zero, the next failure logs and raises Disconnected again, and a
            // success raises no Connected.
            _startFailures = 0;

            // Reattach instead of only re-arming: a broken handle is exactly what this
            // "restart" is meant to clear.
            if (AttachReader() && _wanted)
            {
                Arm();
            }
        }

        // Logged after the lock is released; IsAvailable reflects whatever AttachReader and Arm
        // left.
        _log.Info(IsAvailable
            ? "Lector U.are.U reiniciado por completo (SDK y captura)"
            : "Lector U.are.U reiniciado: sigue sin lector o sin captura");
    }

    public void LoadTemplates(IReadOnlyList<FingerprintTemplateRecord> templates)
    {
        // Templates are imported before _gate is taken, so SDK work never holds the lock; only the
        // reference swap below is locked.
        var dp = new List<(FingerprintTemplateRecord Record, Fmd Fmd)>(templates.Count);
        var ansi = new List<(FingerprintTemplateRecord Record, Fmd Fmd)>();
        var skipped = 0;

        foreach (var record in templates)
        {
            // Null when the stored bytes are empty or cannot be built into an Fmd in any format;
            // such records are only counted as skipped.
            var fmd = ImportTemplate(record.Template, record.Member.DisplayName, out var isDp);
            if (fmd is null)
            {
                skipped++;
                continue;
            }

            (isDp ? dp : ansi).Add((record, fmd));
        }

        // For an empty list, From returns the shared Gallery.Empty.
        var dpGallery = Gallery.From(dp);
        var ansiGallery = Gallery.From(ansi);

        // A search that already copied the old galleries keeps using them until it finishes.
        lock (_gate)
        {
            _dpGallery = dpGallery;
            _ansiGallery = ansiGallery;
        }

        _log.Info($"Huellas en memoria (SDK 3.x): {dp.Count} One Touch/DP + {ansi.Count} ANSI" +
                  (skipped > 0 ? $", {skipped} inválidas" : ""));
    }

    /// <summary>
    /// The new session takes over captures from any earlier one, which ends with null.
    /// </summary>
    public Task<byte[]?> EnrollAsync(IProgress<EnrollmentProgress> progress, CancellationToken cancellationToken)
    {
        var session = new EnrollmentSession(progress);

        // Completing the previous session with null ends the caller still waiting on it before the
        // new session replaces it.
        lock (_enrollGate)
        {
            _enrollment?.Completion.TrySetResult(null);
            _enrollment = session;
        }

        // Cancellation completes the session with null, so the returned task yields null rather
        // than ending as canceled.
        var registration = cancellationToken.Register(() => session.Completion.TrySetResult(null));

        // Captures must flow even while the device is identifying clients; the capture
        // callback diverts them to the enrollment session instead.
        Start();

        // The continuation clears _enrollment only if it still points to this session, so a newer
        // session that replaced it keeps receiving captures.
        return session.Completion.Task.ContinueWith(task =>
        {
            registration.Dispose();

            lock (_enrollGate)
            {
                if (ReferenceEquals(_enrollment, session))
                {
                    _enrollment = null;
                }
            }

            // If the capture path faulted the session with TrySetException, reading Result throws
            // here and the returned task faults.
            return task.Result;
        }, TaskScheduler.Default);
    }

    /// <returns>false when no reader is present or it cannot be opened.</returns>
    private bool AttachReader()
    {
        // Releasing first lets Reset and Arm call this repeatedly without leaking an earlier
        // handle or collection.
        ReleaseReader();

        try
        {
            _readers = ReaderCollection.GetReaders();
            if (_readers.Count == 0)
            {
                IsAvailable = false;
                return false;
            }

            // Only the first listed reader is used, even when several are present.
            var reader = _readers[0];
            var result = reader.Open(Constants.CapturePriority.DP_PRIORITY_COOPERATIVE);
            if (result != Constants.ResultCode.DP_SUCCESS)
            {
                _log.Warn($"No se pudo abrir el lector U.are.U ({result})");
                IsAvailable = false;
                return false;
            }

            // The handler is attached before the reader is stored; ReleaseReader detaches it
            // before disposing the reader.
            reader.On_Captured += OnCaptured;
            _reader = reader;
            _opened = true;

            // Every field of the description is read null-tolerantly, so a reader without one is
            // still attached with an empty serial.
            _serial = reader.Description?.SerialNumber ?? "";
            var model = reader.Description?.Id?.ProductName ?? reader.Description?.Name ?? "U.are.U";
            var resolutions = reader.Capabilities?.Resolutions ?? Array.Empty<int>();
            _log.Info($"Lector U.are.U abierto: {model} {_serial} ({string.Join("/", resolutions)} dpi)");
            IsAvailable = true;
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Error al enumerar/abrir el lector U.are.U", ex);
            // Frees whatever was acquired before the exception, so the next attempt starts from
            // nothing.
            ReleaseReader();
            IsAvailable = false;
            return false;
        }
    }

    private void ReleaseReader()
    {
        if (_reader is not null)
        {
            try
            {
                _reader.On_Captured -= OnCaptured;
                // Capture is canceled only when armed and the reader is disposed only when opened;
                // an exception in either step is logged and the state below is still cleared.
                if (_armed)
                {
                    _reader.CancelCapture();
                }
                if (_opened)
                {
                    _reader.Dispose();
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Error al liberar el lector U.are.U: {ex.Message}");
            }
        }

        // These are cleared even when releasing threw, so the next AttachReader starts from a
        // clean state.
        _reader = null;
        _opened = false;
        _armed = false;

        // Exceptions from disposing the collection are ignored; the reference is dropped either
        // way.
        try
        {
            _readers?.Dispose();
        }
        catch
        {
        }

        _readers = null;
    }

    private void Arm()
    {
        // Returns without action when a capture is already armed, after Dispose, or when nobody
        // has asked for capture.
        if (_armed || _disposed || !_wanted)
        {
            return;
        }

        // Attaches lazily when no reader is held; on failure the watchdog tries again on its next
        // tick.
        if (_reader is null && !AttachReader())
        {
            // Only the first consecutive failure is logged and reported, so repeated watchdog
            // retries stay quiet.
            if (++_startFailures == 1)
            {
                _log.Warn("No hay lector U.are.U reconocido por el SDK 3.x; se reintenta cada 30 s");
                RaiseStatusLater(ReaderEvent.Disconnected);
            }

            return;
        }

        try
        {
            // The image is captured in the ANSI image format at the reader's first listed
            // resolution.
            var resolution = ResolutionOf(_reader!);
            var result = _reader!.CaptureAsync(
                Constants.Formats.Fid.ANSI,
                Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT,
                resolution);

            // A busy device is already capturing: arming again is a no-op, not a failure.
            if (result == Constants.ResultCode.DP_DEVICE_BUSY)
            {
                result = Constants.ResultCode.DP_SUCCESS;
            }

            if (result != Constants.ResultCode.DP_SUCCESS)
            {
                // Thrown so that a bad result code goes through the same catch as an SDK
                // exception.
                throw new InvalidOperationException($"CaptureAsync devolvió {result}");
            }

            _armed = true;

            // A nonzero counter means earlier attempts failed, so this success is logged and
            // raised as Connected.
            if (_startFailures > 0)
            {
                _log.Info($"Captura U.are.U recuperada tras {_startFailures} intento(s)");
                _startFailures = 0;
                RaiseStatusLater(ReaderEvent.Connected);
            }

            IsAvailable = true;
        }
        catch (Exception ex)
        {
            IsAvailable = false;
            if (++_startFailures == 1)
            {
                _log.Error("No se pudo iniciar la captura U.are.U", ex);
                RaiseStatusLater(ReaderEvent.Disconnected);
            }

            // Releasing after a failure makes the next Arm or watchdog tick reattach the reader
            // from scratch.
            ReleaseReader();
        }
    }

    private void Disarm()
    {
        if (!_armed)
        {
            return;
        }

        // _armed is cleared before canceling, so the state reads not armed even if CancelCapture
        // throws.
        _armed = false;

        try
        {
            _reader?.CancelCapture();
        }
        catch (Exception ex)
        {
            _log.Warn($"Error al cancelar la captura U.are.U: {ex.Message}");
        }
    }

    private static int ResolutionOf(Reader reader)
    {
        var resolutions = reader.Capabilities?.Resolutions;
        // Falls back to 500 dpi when the reader reports no resolutions.
        return resolutions is { Length: > 0 } ? resolutions[0] : 500;
    }

    /// <summary>
    /// Lock-taking wrapper for Arm, used from thread-pool tasks and the watchdog.
    /// </summary>
    private void Rearm()
    {
        lock (_gate)
        {
            Arm();
        }
    }

    private void Watchdog()
    {
        // Re-arms a capture that is wanted but not running.
        lock (_gate)
        {
            // The checks run under the lock, but Rearm takes it again and Arm repeats them, so a
            // change between the two locks is handled there; ticks during a search are skipped
            // because the search re-arms when it ends.
            if (_disposed || !_wanted || Interlocked.CompareExchange(ref _identifying, 0, 0) != 0 || _armed)
            {
                return;
            }
        }

        Rearm();
    }

    // ------------------------------------------------------------------
    // Capture
    // ------------------------------------------------------------------

    private void OnCaptured(CaptureResult result)
    {
        // Runs on an SDK thread; any exception is logged here instead of propagating back into the
        // SDK.
        try
        {
            HandleCapture(result);
        }
        catch (Exception ex)
        {
            _log.Error("Error al recibir la muestra del lector U.are.U", ex);
        }
    }

    private void HandleCapture(CaptureResult result)
    {
        if (result.ResultCode != Constants.ResultCode.DP_SUCCESS)
        {
            _log.Warn($"Captura U.are.U fallida: {result.ResultCode}");
            // A failed result means the reader cannot be trusted; the release happens later on a
            // pool thread.
            IsAvailable = false;

            // This callback runs on an SDK thread and must not call back into it.
            Task.Run(() => Safely(() =>
            {
                lock (_gate)
                {
                    // ReleaseReader also clears _armed, which lets the watchdog attach and arm
                    // again if capture is still wanted. Counted as a failure, so that recovery
                    // raises Connected.
                    ReleaseReader();
                    // Counting the failure makes the later successful arm raise Connected.
                    _startFailures++;
                }

                // Raised outside the lock, on the pool thread.
                ReaderStatusChanged?.Invoke(this, new ReaderStatusEventArgs(ReaderEvent.Disconnected, _serial));
            }, "soltar el lector U.are.U tras una falla"));
            return;
        }

        if (result.Quality == Constants.CaptureQuality.DP_QUALITY_CANCELED)
        {
            // A canceled capture is no longer running: clear _armed and re-arm if the
            // capture is still wanted.
            bool rearm;
            lock (_gate)
            {
                _armed = false;
                // The decision is taken under the lock, and the re-arm is queued to the pool so
                // that the SDK is not called from its own callback.
                rearm = _wanted && !_disposed;
            }

            if (rearm)
            {
                Task.Run(() => Safely(Rearm, "re-armar la captura U.are.U"));
            }
            return;
        }

        if (result.Quality != Constants.CaptureQuality.DP_QUALITY_GOOD || result.Data == null)
        {
            // Timeouts and no-finger results are silent; every other rejected quality is logged
            // and turned into enrollment feedback.
            if (result.Quality is not (Constants.CaptureQuality.DP_QUALITY_TIMED_OUT or Constants.CaptureQuality.DP_QUALITY_NO_FINGER))
            {
                _log.Info($"Muestra descartada: {result.Quality}");
                NotifyEnrollmentFeedback(result.Quality);
            }
            return;
        }

        // Raised synchronously on the SDK callback thread before the sample is routed.
        OnReaderEvent(ReaderEvent.FingerTouched);
        var fid = result.Data;

        EnrollmentSession? session;
        // The session is copied under the lock and used outside it, so a session swapped in by
        // EnrollAsync takes effect from the next capture.
        lock (_enrollGate)
        {
            session = _enrollment;
        }

        if (session is not null)
        {
            // While an enrollment is running, captures go to it instead of identification.
            if (!session.Completion.Task.IsCompleted)
            {
                try
                {
                    HandleEnrollmentSample(session, fid);
                }
                catch (Exception ex)
                {
                    _log.Error("Error durante el registro de huella (SDK 3.x)", ex);
                    // Faulting the session makes the task returned by EnrollAsync fault too.
                    session.Completion.TrySetException(ex);
                }
            }

            // A session that is set but already completed still swallows the capture until
            // EnrollAsync's continuation clears it; only FingerGone is raised.
            OnReaderEvent(ReaderEvent.FingerGone);
            return;
        }

        // One identification at a time: ignore captures while a search is still running.
        if (Interlocked.CompareExchange(ref _identifying, 1, 0) != 0)
        {
            // The capture is dropped without a FingerGone event; the running search raises that
            // event when it finishes.
            return;
        }

        // The search runs on the thread pool, off the SDK callback thread.
        Task.Run(() =>
        {
            try
            {
                Identify(fid);
            }
            catch (Exception ex)
            {
                _log.Error("Error al identificar la huella (SDK 3.x)", ex);
                // An exception still ends with a completion event, carrying no record, so
                // subscribers are not left waiting.
                IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(null, TimeSpan.Zero, false));
            }
            finally
            {
                // The flag is cleared before Rearm, so the watchdog and Reset work again; Rearm
                // does nothing if the capture is still armed.
                Interlocked.Exchange(ref _identifying, 0);
                OnReaderEvent(ReaderEvent.FingerGone);
                Safely(Rearm, "asegurar la captura U.are.U");
            }
        });
    }

    private void Identify(Fid fid)
    {
        var stopwatch = Stopwatch.StartNew();
        // The preview image is raised before the search; it is null when the conversion fails.
        SampleCaptured?.Invoke(this, new SampleCapturedEventArgs(ToPng(fid)));

        Gallery dp;
        Gallery ansi;
        // The galleries are copied once, so a LoadTemplates call during the search does not affect
        // it.
        lock (_gate)
        {
            dp = _dpGallery;
            ansi = _ansiGallery;
        }

        var total = dp.Count + ansi.Count;
        if (total == 0)
        {
            // With no templates at all, completion is raised with no record and no progress
            // events.
            IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(null, stopwatch.Elapsed, false));
            return;
        }

        IdentificationProgress?.Invoke(this, new IdentificationProgressEventArgs(0, total));

        var badQuality = false;

        // DP templates are searched first, and a match there ends the search without touching the
        // ANSI gallery.
        if (dp.Count > 0 && Search(fid, Constants.Formats.Fmd.DP_VERIFICATION, dp, total, stopwatch, ref badQuality))
        {
            return;
        }

        if (ansi.Count > 0 && Search(fid, Constants.Formats.Fmd.ANSI, ansi, total, stopwatch, ref badQuality))
        {
            return;
        }

        IdentificationProgress?.Invoke(this, new IdentificationProgressEventArgs(total, total));
        // No match in either gallery: progress is reported as finished, and badQuality tells
        // whether any probe extraction failed.
        IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(null, stopwatch.Elapsed, badQuality));
    }

    /// <summary>
    /// Extracts a probe in the gallery's format and asks the SDK for the single best candidate
    /// under the threshold, falling back to pairwise comparison. Returns true only after it has
    /// raised the progress and completion events for a match.
    /// </summary>
    private bool Search(
        Fid fid,
        Constants.Formats.Fmd probeFormat,
        Gallery gallery,
        int total,
        Stopwatch stopwatch,
        ref bool badQuality)
    {
        var features = FeatureExtraction.CreateFmdFromFid(fid, probeFormat);
        if (features.ResultCode != Constants.ResultCode.DP_SUCCESS || features.Data == null)
        {
            _log.Info($"Extracción {probeFormat} fallida: {features.ResultCode}");
            // A failed extraction is not a match; the flag reaches the final completion event if
            // no other gallery matches.
            badQuality = true;
            return false;
        }

        var probe = features.Data;

        // The last argument asks for at most one candidate; results come back as a list of index
        // arrays.
        var identify = Comparison.Identify(probe, 0, gallery.Fmds, _identifyThreshold, 1);
        if (identify.ResultCode == Constants.ResultCode.DP_SUCCESS)
        {
            var indexes = identify.Indexes;
            if (indexes is { Length: > 0 } && indexes[0].Length > 0)
            {
                var index = indexes[0][0];
                // The returned index is checked against the gallery before it is used to pick the
                // matching record from Items.
                if (index >= 0 && index < gallery.Count)
                {
                    IdentificationProgress?.Invoke(this, new IdentificationProgressEventArgs(total, total));
                    IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(gallery.Items[index].Record, stopwatch.Elapsed, false));
                    return true;
                }
            }

            // A successful Identify with no candidate means no match, and no one-by-one comparison
            // follows.
            return false;
        }

        // When Identify() fails on the whole gallery, compare one by one so a single
        // malformed member cannot break the whole probe.
        _log.Warn($"Identify ({probeFormat}) devolvió {identify.ResultCode}; se compara una por una");

        for (var i = 0; i < gallery.Count; i++)
        {
            var compare = Comparison.Compare(probe, 0, gallery.Fmds[i], 0);
            // Each template is compared on its own, so a template that makes Compare fail only
            // loses its own result.
            if (compare.ResultCode == Constants.ResultCode.DP_SUCCESS && compare.Score < _identifyThreshold)
            {
                IdentificationProgress?.Invoke(this, new IdentificationProgressEventArgs(total, total));
                IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(gallery.Items[i].Record, stopwatch.Elapsed, false));
                return true;
            }

            // Only a failure on the first template is logged, to avoid one warning per template.
            if (i == 0 && compare.ResultCode != Constants.ResultCode.DP_SUCCESS)
            {
                _log.Warn($"Compare ({probeFormat} vs plantilla) devolvió {compare.ResultCode}");
            }

            // For example, with 20 templates progress is raised at indexes 0, 8 and 16.
            if (i % ProgressStep == 0)
            {
                IdentificationProgress?.Invoke(this, new IdentificationProgressEventArgs(i, total));
            }
        }

        return false;
    }

    // ------------------------------------------------------------------
    // Templates
    // ------------------------------------------------------------------

    /// <summary>Imports a stored template as DP registration or ANSI 378, falling back to an unvalidated DP template.</summary>
    private Fmd? ImportTemplate(byte[]? bytes, string who, out bool isDp)
    {
        // isDp stays false on every path that returns ANSI data or null.
        isDp = false;
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        // DP registration is tried first, so bytes that import in both formats are treated as DP.
        var dpDiag = TryImport(bytes, Constants.Formats.Fmd.DP_REGISTRATION, out var dpFmd);
        if (dpFmd is not null)
        {
            isDp = true;
            return dpFmd;
        }

        var ansiDiag = TryImport(bytes, Constants.Formats.Fmd.ANSI, out var ansiFmd);
        if (ansiFmd is not null)
        {
            return ansiFmd;
        }

        try
        {
            // Keep the member usable even when the SDK wants another layout: the caller
            // treats it as a DP template.
            var fmd = new Fmd(bytes, (int)Constants.Formats.Fmd.DP_REGISTRATION, "1.0.0");
            // Bytes that neither import accepts are wrapped directly as a DP registration Fmd; the
            // warning keeps both import diagnostics.
            _log.Warn($"Plantilla de {who}: ImportFmd DP={dpDiag}, ANSI={ansiDiag}; se usa como DP sin validar");
            isDp = true;
            return fmd;
        }
        catch (Exception ex)
        {
            _log.Warn($"Plantilla inválida de {who}: ImportFmd DP={dpDiag}, ANSI={ansiDiag}; {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns a diagnostic string: the result code, or the exception type and message. fmd is set
    /// only when the import succeeded with data.
    /// </summary>
    private string TryImport(byte[] bytes, Constants.Formats.Fmd format, out Fmd? fmd)
    {
        fmd = null;
        try
        {
            // The same format is passed as both source and target, so no conversion is requested.
            var import = Importer.ImportFmd(bytes, format, format);
            if (import.ResultCode == Constants.ResultCode.DP_SUCCESS && import.Data is not null)
            {
                fmd = import.Data;
            }

            return import.ResultCode.ToString();
        }
        catch (Exception ex)
        {
            return $"{ex.GetType().Name}: {ex.Message}";
        }
    }

    // ------------------------------------------------------------------
    // Enrollment
    // ------------------------------------------------------------------

    private void HandleEnrollmentSample(EnrollmentSession session, Fid fid)
    {
        // The preview is built for every sample, including ones rejected below, so the user always
        // sees the last capture.
        var png = ToPng(fid);

        // With ANSI storage each sample is extracted as ANSI; otherwise it is extracted in the DP
        // pre-registration format that DP registration is built from.
        var format = _storeAnsi ? Constants.Formats.Fmd.ANSI : Constants.Formats.Fmd.DP_PRE_REGISTRATION;
        var features = FeatureExtraction.CreateFmdFromFid(fid, format);

        // Low-quality captures are not counted.
        if (features.ResultCode != Constants.ResultCode.DP_SUCCESS || features.Data == null)
        {
            session.Report(png, "La calidad de la captura es mala, intenta de nuevo");
            return;
        }

        session.Samples.Add(features.Data);

        // After each accepted sample, a template is attempted from all samples gathered so far.
        var enrollment = Enrollment.CreateEnrollmentFmd(
            _storeAnsi ? Constants.Formats.Fmd.ANSI : Constants.Formats.Fmd.DP_REGISTRATION,
            session.Samples);

        switch (enrollment.ResultCode)
        {
            case Constants.ResultCode.DP_SUCCESS:
                if (enrollment.Data != null)
                {
                    session.Report(png, "Huella lista");
                    // Completing the session is what ends EnrollAsync with the template bytes.
                    session.Completion.TrySetResult(enrollment.Data.Bytes);
                    return;
                }
                // A success without data falls through to the sample-count check like any other
                // result.
                break;

            case Constants.ResultCode.DP_ENROLLMENT_INVALID_SET:
                // The samples do not agree with each other: start the enrollment over.
                _log.Warn("Registro de huella: el conjunto de muestras no es consistente, se reinicia");
                // Clearing the samples restarts the count, and the progress report shows zero
                // captured.
                session.Samples.Clear();
                session.Report(png, "Las capturas no coinciden, vuelve a empezar con el mismo dedo");
                return;
        }

        // Keep the samples until they agree on one template; give the user a fresh
        // attempt after ten of them instead of looping forever.
        if (session.Samples.Count >= MaxEnrollmentSamples)
        {
            _log.Warn($"Registro de huella: {enrollment.ResultCode} tras {session.Samples.Count} muestras, se reinicia");
            session.Samples.Clear();
            session.Report(png, "No se pudo generar la huella, vuelve a empezar");
            return;
        }

        // Any other result code keeps the samples and asks for another capture.
        session.Report(png, "Captura correcta, coloca el dedo otra vez");
    }

    private void NotifyEnrollmentFeedback(Constants.CaptureQuality quality)
    {
        EnrollmentSession? session;
        lock (_enrollGate)
        {
            session = _enrollment;
        }

        // Without an active, uncompleted session the quality feedback is dropped.
        if (session is null || session.Completion.Task.IsCompleted)
        {
            return;
        }

        // Finger-position qualities share one message; unrecognized qualities get the generic
        // bad-capture message.
        var message = quality switch
        {
            Constants.CaptureQuality.DP_QUALITY_FINGER_TOO_LEFT or
            Constants.CaptureQuality.DP_QUALITY_FINGER_TOO_RIGHT or
            Constants.CaptureQuality.DP_QUALITY_FINGER_TOO_HIGH or
            Constants.CaptureQuality.DP_QUALITY_FINGER_TOO_LOW or
            Constants.CaptureQuality.DP_QUALITY_FINGER_OFF_CENTER => "Centra el dedo en el lector",
            Constants.CaptureQuality.DP_QUALITY_FAKE_FINGER => "Captura rechazada por el lector",
            Constants.CaptureQuality.DP_QUALITY_READER_DIRTY => "Limpia el lector e intenta de nuevo",
            _ => "La calidad de la captura es mala, intenta de nuevo"
        };

        // No image accompanies quality feedback.
        session.Report(png: null, message);
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private byte[]? ToPng(Fid fid)
    {
        try
        {
            // Only the first view is converted; an empty or missing view, or one with no size,
            // yields null.
            var view = fid.Views is { Count: > 0 } ? fid.Views[0] : null;
            if (view?.RawImage is null || view.Width <= 0 || view.Height <= 0)
            {
                return null;
            }

            var width = view.Width;
            var height = view.Height;
            using var bitmap = new System.Drawing.Bitmap(width, height,
                System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

            // An 8-bit indexed bitmap needs a palette; entry i is gray level i, so raw bytes show
            // as grayscale.
            var palette = bitmap.Palette;
            for (var i = 0; i < 256; i++)
            {
                palette.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
            }
            // The Palette getter returns a copy, so the edited palette must be assigned back to
            // take effect.
            bitmap.Palette = palette;

            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            try
            {
                var source = view.RawImage;
                // The raw image stride may differ from the bitmap stride: copy row by row.
                for (var y = 0; y < height; y++)
                {
                    // The source is read as tightly packed rows of width bytes, while the bitmap
                    // rows follow Stride, which GDI+ pads to a multiple of four; with width 321,
                    // row 2 starts at source offset 642 and at Scan0 + 2 × 324.
                    System.Runtime.InteropServices.Marshal.Copy(source, y * width, data.Scan0 + y * data.Stride, width);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            using var stream = new System.IO.MemoryStream();
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }
        catch (Exception ex)
        {
            // Any failure yields null, so events and progress reports simply carry no image.
            _log.Warn($"No se pudo convertir la huella a imagen: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Raises the event on the calling thread; subscriber exceptions are logged and not rethrown.
    /// </summary>
    private void OnReaderEvent(ReaderEvent status)
    {
        try
        {
            ReaderStatusChanged?.Invoke(this, new ReaderStatusEventArgs(status, _serial));
        }
        catch (Exception ex)
        {
            _log.Error("Error al atender un evento del lector", ex);
        }
    }

    /// <summary>
    /// Queues the event on the thread pool, and the event reads _serial only when it runs.
    /// </summary>
    private void RaiseStatusLater(ReaderEvent status)
    {
        // Subscribers must not run on an SDK thread.
        Task.Run(() => Safely(() =>
            ReaderStatusChanged?.Invoke(this, new ReaderStatusEventArgs(status, _serial)),
            "avisar el estado del lector"));
    }

    /// <summary>
    /// Logs any exception from the action under the given description and does not rethrow it.
    /// </summary>
    private void Safely(Action action, string what)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _log.Error($"Error en {what}", ex);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Once this flag is set, Arm and Watchdog return early, so a tick arriving between the
            // two lock blocks cannot re-arm.
            _disposed = true;
            _wanted = false;
            Disarm();
        }

        // The timer is disposed outside the lock; the reader is released in a second lock
        // afterwards.
        _watchdog.Dispose();

        lock (_gate)
        {
            ReleaseReader();
        }
    }

    /// <summary>
    /// Immutable pairing of records with an Fmd array in the same order, so an index returned by
    /// the SDK maps directly to Items[index].Record.
    /// </summary>
    private sealed class Gallery
    {
        /// <summary>
        /// Shared empty instance, used before templates are loaded and for formats with no
        /// templates.
        /// </summary>
        public static readonly Gallery Empty = new(Array.Empty<(FingerprintTemplateRecord, Fmd)>(), Array.Empty<Fmd>());

        private Gallery(IReadOnlyList<(FingerprintTemplateRecord Record, Fmd Fmd)> items, Fmd[] fmds)
        {
            Items = items;
            Fmds = fmds;
        }

        public IReadOnlyList<(FingerprintTemplateRecord Record, Fmd Fmd)> Items { get; }

        public Fmd[] Fmds { get; }

        public int Count => Fmds.Length;

        /// <summary>
        /// Copies the Fmds into an array for the SDK calls and keeps the given list itself as
        /// Items.
        /// </summary>
        public static Gallery From(List<(FingerprintTemplateRecord Record, Fmd Fmd)> items)
        {
            if (items.Count == 0)
            {
                return Empty;
            }

            var fmds = new Fmd[items.Count];
            for (var i = 0; i < fmds.Length; i++)
            {
                fmds[i] = items[i].Fmd;
            }

            return new Gallery(items, fmds);
        }
    }

    private sealed class EnrollmentSession
    {
        /// <summary>
        /// Used only for progress display; the enrollment itself continues until the SDK accepts
        /// the set or MaxEnrollmentSamples is reached.
        /// </summary>
        private const int TotalSamples = 4;

        private readonly IProgress<EnrollmentProgress> _progress;

        public EnrollmentSession(IProgress<EnrollmentProgress> progress)
        {
            _progress = progress;
        }

        /// <summary>
        /// Changed only by the capture handler for this session.
        /// </summary>
        public List<Fmd> Samples { get; } = new();

        /// <summary>
        /// Continuations run asynchronously, so completing the session from the SDK callback does
        /// not run EnrollAsync's continuation inline on that thread.
        /// </summary>
        public TaskCompletionSource<byte[]?> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Report(byte[]? png, string status)
        {
            // Remaining never goes below zero: with 1 sample it is 3, and with 6 samples it is 0.
            var remaining = Math.Max(0, TotalSamples - Samples.Count);
            var captured = Numbers.Clamp(Samples.Count, 0, TotalSamples);
            _progress.Report(new EnrollmentProgress(captured, remaining, png, status));
        }
    }
}
