using System.IO;
using BridaRia.Core;
using BridaRia.Core.Devices;
using BridaRia.Core.Domain;
using BridaRia.Core.Logging;

namespace BridaRia.App.Devices;

/// <summary>
/// Adapter over the DigitalPersona SDK. The SDK works with events: the capture
/// component calls us back from its own thread, enrollment gets one
/// <c>OnComplete</c> per swipe until it has the captures it needs (or rejects
/// one and asks us to start over), and identification is a brute-force
/// comparison of the live features against every enrolled member's template.
/// </summary>
public sealed class DigitalPersonaFingerprintService
    : IFingerprintService, IDisposable, DPFP.Capture.EventHandler
{
    /// <summary>Identification progress is reported every this many templates.</summary>
    private const int ProgressStep = 8;

    /// <summary>After this many failed starts in a row the SDK capture is rebuilt.</summary>
    private const int ResetAfterFailures = 3;

    private readonly ILog _log;
    private readonly TimeSpan _restartInterval;
    private readonly bool _highPriority;

    /// <summary>Logs exceptions on the threads the SDK raises its events from.</summary>
    private readonly System.Threading.ThreadExceptionEventHandler _sdkThreadException;

    private readonly DPFP.Processing.FeatureExtraction _extraction = new();
    private readonly DPFP.Verification.Verification _verifier = new();
    private readonly DPFP.Capture.SampleConversion _conversion = new();

    private readonly object _enrollGate = new();
    private readonly object _captureGate = new();
    private readonly System.Threading.Timer _watchdog;
    private EnrollmentSession? _enrollment;
    private IReadOnlyList<(FingerprintTemplateRecord Record, DPFP.Template Template)> _templates = Array.Empty<(FingerprintTemplateRecord, DPFP.Template)>();
    private int _identifying;       // 0/1, interlocked
    private int _disconnectedSinceStart; // 1 if the last reader we saw went away, to re-arm on reconnect
    private int _resetPending;      // 1 if a full reset was asked for while an identification ran
    private long _lastTouchTicks;   // when the last finger was touched, watchdog's grace
    private bool _wanted;
    private bool _capturing;
    private bool _disposed;
    private DPFP.Capture.Capture? _capture;

    /// <summary>Consecutive failures to arm the capture, to drive recovery.</summary>
    private int _startFailures;

    /// <summary>One cheap check per tick, and a real rearm every so often on its own.</summary>
    private static readonly TimeSpan WatchdogPeriod = TimeSpan.FromSeconds(30);

    /// <summary>After a touch, leave the reader alone this long to finish the capture.</summary>
    private static readonly TimeSpan TouchGrace = TimeSpan.FromSeconds(10);

    /// <summary>When the current capture session was armed, so the watchdog knows
    /// when it is time to rearm it from scratch.</summary>
    private DateTime _captureStartedUtc;

    public bool IsAvailable { get; private set; } = true;
    public string Description => "DigitalPersona U.are.U";

    public DigitalPersonaFingerprintService(bool highPriority, TimeSpan restartInterval, ILog log)
    {
        _log = log;
        _restartInterval = restartInterval;
        // Kept in a field so HookSdkThread can remove this same delegate instance before adding it
        // again; a fresh lambda each time would never unsubscribe.
        _sdkThreadException = (_, e) => _log.Error("Error en el hilo del lector de huella", e.Exception);
        _highPriority = highPriority;
        _capture = CreateCapture();
        // The first tick comes one period after construction, and Safely keeps an exception from
        // escaping the timer thread.
        _watchdog = new System.Threading.Timer(_ => Safely(Watchdog, "el vigilante del lector"), null, WatchdogPeriod, WatchdogPeriod);
    }

    public event EventHandler<ReaderStatusEventArgs>? ReaderStatusChanged;
    public event EventHandler<SampleCapturedEventArgs>? SampleCaptured;
    public event EventHandler<IdentificationProgressEventArgs>? IdentificationProgress;
    public event EventHandler<IdentificationCompletedEventArgs>? IdentificationCompleted;

    /// <summary>
    /// Sets the wish to capture even when arming fails, so the watchdog and the reconnect handler
    /// keep retrying.
    /// </summary>
    public void Start()
    {
        lock (_captureGate)
        {
            _wanted = true;
            BeginCapture();
        }
    }

    public void Stop()
    {
        lock (_captureGate)
        {
            _wanted = false;
            EndCapture();
        }
    }

    public void Reset()
    {
        // While a fingerprint is being looked up, the service keeps the capture
        // stopped on purpose: we postpone the reset and let the identification
        // run it once it is done.
        if (Volatile.Read(ref _identifying) == 1)
        {
            Volatile.Write(ref _resetPending, 1);
            _log.Info("Reinicio del lector pospuesto hasta terminar la búsqueda en curso");
            return;
        }

        lock (_captureGate)
        {
            if (_disposed) return;
            EndCapture();
            // Dropping the capture makes the BeginCapture below build a new SDK capture through
            // its ??= rather than reuse the old one.
            DisposeCapture();
            // Zeroing the count makes the next failure log as an error and raise Disconnected
            // again, as a first failure does.
            _startFailures = 0;
            if (_wanted) BeginCapture();
        }

        // IsAvailable reflects the start just tried; when capture is not wanted, nothing was
        // started and the earlier value is kept.
        _log.Info(IsAvailable
            ? "Lector de huella reiniciado por completo (SDK y captura)"
            : "Lector de huella reiniciado: la captura sigue sin arrancar");
    }

    public void LoadTemplates(IReadOnlyList<FingerprintTemplateRecord> templates)
    {
        var loaded = new List<(FingerprintTemplateRecord, DPFP.Template)>(templates.Count);
        foreach (var record in templates)
        {
            try
            {
                var template = new DPFP.Template();
                template.DeSerialize(record.Template);
                loaded.Add((record, template));
            }
            catch (Exception ex)
            {
                // One corrupt template must not take down the whole identification.
                _log.Warn($"Plantilla inválida de {record.Member.DisplayName}: {ex.Message}");
            }
        }

        // Replaced with a single reference write; an identification already running keeps the list
        // it read.
        _templates = loaded;
    }

    public Task<byte[]?> EnrollAsync(IProgress<EnrollmentProgress> progress, CancellationToken cancellationToken)
    {
        var session = new EnrollmentSession(progress);
        // A new enrollment replaces any earlier one; samples stop reaching the old session, which
        // then ends only through its own token.
        lock (_enrollGate) _enrollment = session;

        // Cancelling ends the session with null, the same result as no template.
        var registration = cancellationToken.Register(() => session.Completion.TrySetResult(null));
        Start();

        // The task faults if the session was faulted, because Result rethrows its exception
        // wrapped in an AggregateException.
        return session.Completion.Task.ContinueWith(task =>
        {
            registration.Dispose();
            lock (_enrollGate)
            {
                // Clears the slot only if it still holds this session, so a newer enrollment
                // started meanwhile is not dropped.
                if (ReferenceEquals(_enrollment, session)) _enrollment = null;
            }

            return task.Result;
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Creates the SDK capture and hooks its events to this service, at high
    /// priority when asked for.
    /// </summary>
    private DPFP.Capture.Capture CreateCapture()
    {
        var capture = _highPriority
            ? new DPFP.Capture.Capture(DPFP.Capture.Priority.High)
            : new DPFP.Capture.Capture();
        try
        {
            capture.EventHandler = this;
            return capture;
        }
        catch
        {
            // A capture that could not be hooked is disposed before rethrowing, so it is not left
            // behind.
            capture.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Let go of the SDK's capture, so the next start creates a fresh one.
    /// Caller holds <see cref="_captureGate"/>.
    /// </summary>
    private void DisposeCapture()
    {
        if (_capture is null) return;
        try
        {
            // The handler is detached first so the disposed capture has no way back into this
            // service.
            _capture.EventHandler = null;
            _capture.Dispose();
        }
        catch (Exception ex)
        {
            _log.Warn($"Error al liberar el lector: {ex.Message}");
        }
        // Cleared even when Dispose threw, so the next BeginCapture builds a new capture.
        _capture = null;
        _capturing = false;
    }

    /// <summary>
    /// Arms the capture. Caller holds <see cref="_captureGate"/>.
    /// Tolerates failure: after repeated failures the capture is rebuilt, and
    /// the watchdog keeps retrying.
    /// </summary>
    private void BeginCapture()
    {
        // Calling it while already capturing does nothing, so Start, Reset and the watchdog can
        // all call it.
        if (_capturing || _disposed) return;
        try
        {
            (_capture ??= CreateCapture()).StartCapture();
        }
        catch (Exception ex)
        {
            IsAvailable = false;
            _startFailures++;
            // Only the first failure of a run logs an error and reports Disconnected; later
            // failures stay quiet until recovery.
            if (_startFailures == 1)
            {
                _log.Error("No se pudo iniciar la captura de huella", ex);
                RaiseStatusLater(ReaderEvent.Disconnected);
            }
            // With ResetAfterFailures at 3, the capture is dropped after the 3rd, 6th and 9th
            // failures, and the next attempt creates a new one.
            if (_startFailures % ResetAfterFailures == 0)
            {
                _log.Warn($"La captura no arranca tras {_startFailures} intentos: se reinicia el SDK del lector");
                DisposeCapture();
            }
            return;
        }

        _capturing = true;
        _captureStartedUtc = DateTime.UtcNow;
        Volatile.Write(ref _disconnectedSinceStart, 0);
        IsAvailable = true;
        // Connected is raised only when recovering from failed starts, not on every normal start.
        if (_startFailures > 0)
        {
            _log.Info($"Captura de huella recuperada tras {_startFailures} intento(s)");
            _startFailures = 0;
            RaiseStatusLater(ReaderEvent.Connected);
        }
    }

    /// <summary>
    /// Stops the capture. Caller holds <see cref="_captureGate"/>.
    /// </summary>
    private void EndCapture()
    {
        if (!_capturing) return;
        // Cleared before StopCapture, so even a failing stop counts as stopped and BeginCapture
        // will arm again.
        _capturing = false;
        try
        {
            _capture?.StopCapture();
        }
        catch (Exception ex)
        {
            _log.Warn($"Error al detener la captura: {ex.Message}");
        }
    }

    private void SuspendCapture()
    {
        lock (_captureGate) EndCapture();
    }

    private void ResumeCapture()
    {
        lock (_captureGate)
        {
            if (_wanted) BeginCapture();
        }
    }

    /// <summary>
    /// Stops and arms the capture again, unless an identification is running.
    /// </summary>
    private void RestartCapture()
    {
        // While an identification runs, capture stays suspended; the identification resumes or
        // resets it when done.
        if (Volatile.Read(ref _identifying) == 1) return;
        lock (_captureGate)
        {
            if (!_wanted || _disposed) return;
            EndCapture();
            BeginCapture();
        }
    }

    private bool HasEnrollment
    {
        get { lock (_enrollGate) return _enrollment is not null; }
    }

    /// <summary>Whether the reader was touched within the grace period.</summary>
    private bool TouchedRecently =>
        (DateTime.UtcNow.Ticks - Volatile.Read(ref _lastTouchTicks)) < TouchGrace.Ticks;

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design", "CA1031:No capturar excepciones generales",
        Justification = "Un tick del vigilante que falla no debe tirarse el resto.")]
    private void Watchdog()
    {
        // A stopped capture is always rearmed; a live one is rebuilt once the
        // restart interval has passed, unless it is busy.
        var rearm = _restartInterval > TimeSpan.Zero && !HasEnrollment && !TouchedRecently;

        bool rebuild;
        lock (_captureGate)
        {
            if (_disposed || !_wanted || Volatile.Read(ref _identifying) == 1) return;
            // With a 5 minute interval and 30 second ticks, a capture armed 5 minutes ago is
            // rebuilt on the first tick at or past that mark.
            rebuild = !_capturing || (rearm && (DateTime.UtcNow - _captureStartedUtc) >= _restartInterval);
        }

        // RestartCapture checks the state again under the lock, since it may have changed after
        // this read.
        if (rebuild) RestartCapture();
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design", "CA1031:No capturar excepciones generales",
        Justification = "El vigilante corre solo y no debe caerse por un evento.")]
    private void Safely(Action action, string what)
    {
        try { action(); }
        catch (Exception ex) { _log.Error($"Error en {what}", ex); }
    }

    // ------------------------------------------------------------------
    // DPFP.Capture.EventHandler
    // ------------------------------------------------------------------

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design", "CA1031:No capturar excepciones generales",
        Justification = "El host no debe caerse por un error del lector.")]
    public void OnComplete(object capture, string readerSerialNumber, DPFP.Sample sample)
    {
        HookSdkThread();
        try { HandleSample(sample); }
        catch (Exception ex) { _log.Error("Error al recibir la muestra del lector", ex); }
    }

    public void OnFingerTouch(object capture, string readerSerialNumber)
    {
        // This timestamp gives the watchdog its grace period, so it does not rebuild the reader in
        // the middle of a capture.
        Volatile.Write(ref _lastTouchTicks, DateTime.UtcNow.Ticks);
        OnReaderEvent(ReaderEvent.FingerTouched, readerSerialNumber);
    }

    public void OnFingerGone(object capture, string readerSerialNumber) => OnReaderEvent(ReaderEvent.FingerGone, readerSerialNumber);

    public void OnReaderConnect(object capture, string readerSerialNumber)
    {
        OnReaderEvent(ReaderEvent.Connected, readerSerialNumber);
        _log.Info("Lector de huella conectado" + DescribeSerial(readerSerialNumber));
        // Exchange clears the flag, so only the first connect after a disconnect triggers a
        // restart. The restart is run off the SDK's callback thread.
        if (Interlocked.Exchange(ref _disconnectedSinceStart, 0) == 1)
        {
            // Re-arm a capture that was started while the reader was gone.
            Task.Run(() => Safely(RestartCapture, "re-armar el lector reconectado"));
        }
    }

    public void OnReaderDisconnect(object capture, string readerSerialNumber)
    {
        // Cleared again when BeginCapture succeeds.
        Volatile.Write(ref _disconnectedSinceStart, 1);
        _log.Warn("Lector de huella desconectado" + DescribeSerial(readerSerialNumber));
        OnReaderEvent(ReaderEvent.Disconnected, readerSerialNumber);
    }

    /// <summary>The SDK's serial for an unknown reader is <c>Guid.Empty</c>, which helps nobody.</summary>
    private static string DescribeSerial(string? serial) =>
        string.IsNullOrEmpty(serial) || serial == Guid.Empty.ToString() ? "" : $" ({serial})";

    public void OnSampleQuality(object capture, string readerSerialNumber, DPFP.Capture.CaptureFeedback captureFeedback)
    {
        HookSdkThread();
        // Image quality is judged again when the features are extracted.
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design", "CA1031:No capturar excepciones generales",
        Justification = "El host no debe caerse por un error del lector.")]
    private void OnReaderEvent(ReaderEvent status, string? serial)
    {
        HookSdkThread();
        try
        {
            ReaderStatusChanged?.Invoke(this, new ReaderStatusEventArgs(status, serial));
        }
        catch (Exception ex)
        {
            _log.Error("Error al atender un evento del lector", ex);
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design", "CA1031:No capturar excepciones generales",
        Justification = "El evento viaja en un Task.Run que no debe terminar en una excepción no observada.")]
    private void RaiseStatusLater(ReaderEvent status)
    {
        // Callers hold _captureGate, so the event is raised on the thread pool and handlers never
        // run under that lock.
        Task.Run(() => Safely(() => ReaderStatusChanged?.Invoke(this, new ReaderStatusEventArgs(status, "")), "avisar el estado del lector"));
    }

    /// <summary>
    /// Events the SDK raises come from its own threads, so the exception
    /// handler is (re)attached before handling each of them.
    /// </summary>
    private void HookSdkThread()
    {
        // Removing before adding leaves exactly one subscription, however many events arrive.
        System.Windows.Forms.Application.ThreadException -= _sdkThreadException;
        System.Windows.Forms.Application.ThreadException += _sdkThreadException;
    }

    private void HandleSample(DPFP.Sample sample)
    {
        EnrollmentSession? session;
        lock (_enrollGate) session = _enrollment;

        if (session is not null)
        {
            // Samples that arrive after the enrollment completed, but before its continuation
            // clears the slot, are dropped and not identified.
            if (!session.Completion.Task.IsCompleted)
            {
                try { HandleEnrollmentSample(session, sample); }
                catch (Exception ex)
                {
                    _log.Error("Error durante el registro de huella", ex);
                    session.Completion.TrySetException(ex);
                }
            }
            return;
        }

        // Only one identification runs at a time; samples arriving during one are dropped.
        if (Interlocked.Exchange(ref _identifying, 1) == 1) return;

        Task.Run(() =>
        {
            try
            {
                // Identification is slow: stop the capture for the duration
                // and start it again after.
                SuspendCapture();
                Identify(sample);
            }
            catch (Exception ex)
            {
                _log.Error("Error al identificar la huella", ex);
                // The failure still ends in a completion with no member, so listeners are not left
                // waiting.
                IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(null, TimeSpan.Zero, false));
            }
            finally
            {
                // Cleared before Reset runs, otherwise Reset would see an identification in
                // progress and postpone itself again.
                Interlocked.Exchange(ref _identifying, 0);
                if (Interlocked.Exchange(ref _resetPending, 0) == 1)
                    Safely(Reset, "reiniciar el lector al terminar la búsqueda");
                else
                    Safely(ResumeCapture, "reanudar la captura de huella");
            }
        });
    }

    private void Identify(DPFP.Sample sample)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        SampleCaptured?.Invoke(this, new SampleCapturedEventArgs(ToPng(sample)));

        var features = ExtractFeatures(sample, DPFP.Processing.DataPurpose.Verification);
        if (features is null)
        {
            IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(null, stopwatch.Elapsed, true));
            return;
        }

        // Works on one snapshot, even if LoadTemplates replaces the list meanwhile.
        var templates = _templates;
        var total = templates.Count;
        for (var i = 0; i < total; i++)
        {
            var result = new DPFP.Verification.Verification.Result();
            _verifier.Verify(features, templates[i].Template, ref result);

            if (result.Verified)
            {
                // A match reports full progress before completing.
                IdentificationProgress?.Invoke(this, new IdentificationProgressEventArgs(total, total));
                IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(templates[i].Record, stopwatch.Elapsed, false));
                return;
            }

            // Progress goes out at indexes 0, 8, 16 and so on; with 20 templates a non-match
            // reports 0, 8 and 16, then only completes.
            if (i % ProgressStep == 0)
                IdentificationProgress?.Invoke(this, new IdentificationProgressEventArgs(i, total));
        }

        IdentificationCompleted?.Invoke(this, new IdentificationCompletedEventArgs(null, stopwatch.Elapsed, false));
    }

    /// <summary>Extracts the features for the given purpose, or null when the sample is not good enough.</summary>
    private DPFP.FeatureSet? ExtractFeatures(DPFP.Sample sample, DPFP.Processing.DataPurpose purpose)
    {
        var feedback = DPFP.Capture.CaptureFeedback.None;
        var features = new DPFP.FeatureSet();

        // Enrollment on the SDK thread and identification on a pool thread can both extract
        // features, so the shared extractor is locked.
        lock (_extraction)
            _extraction.CreateFeatureSet(sample, purpose, ref feedback, ref features);

        // Any feedback other than Good counts as unusable.
        return feedback == DPFP.Capture.CaptureFeedback.Good ? features : null;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design", "CA1031:No capturar excepciones generales",
        Justification = "Un fallo de imagen no debe tirarse la captura de huella.")]
    private byte[]? ToPng(DPFP.Sample sample)
    {
        try
        {
            System.Drawing.Bitmap? bitmap = null;
            _conversion.ConvertToPicture(sample, ref bitmap);
            if (bitmap is null) return null;

            using (bitmap)
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"No se pudo convertir la huella a imagen: {ex.Message}");
            return null;
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design", "CA1031:No capturar excepciones generales",
        Justification = "Un error del enroller no debe dejar la captura colgada: se descarta la muestra.")]
    private void HandleEnrollmentSample(EnrollmentSession session, DPFP.Sample sample)
    {
        var png = ToPng(sample);

        var features = ExtractFeatures(sample, DPFP.Processing.DataPurpose.Enrollment);
        if (features is null)
        {
            session.Report(png, "La calidad de la captura es mala, intenta de nuevo");
            return;
        }

        try
        {
            session.Enroller.AddFeatures(features);
        }
        catch (Exception ex)
        {
            // The enroller refused the sample: discard what it has and start over.
            _log.Warn($"No se pudo agregar la muestra al registro: {ex.Message}");
            // Clearing the enroller starts the count over, so the next report shows all samples
            // still needed.
            session.Enroller.Clear();
            session.Report(png, "Captura rechazada, vuelve a empezar");
            return;
        }

        switch (session.Enroller.TemplateStatus)
        {
            case DPFP.Processing.Enrollment.Status.Failed:
                session.Enroller.Clear();
                session.Report(png, "No se pudo generar la huella, vuelve a empezar");
                break;
            case DPFP.Processing.Enrollment.Status.Ready:
                session.Report(png, "Huella lista");
                // The completion source runs continuations asynchronously, so the caller's
                // continuation does not run on this SDK thread.
                session.Completion.TrySetResult(session.Enroller.Template.Bytes);
                break;
            default:
                session.Report(png, "Captura correcta, coloca el dedo otra vez");
                break;
        }
    }

    public void Dispose()
    {
        lock (_captureGate)
        {
            if (_disposed) return;
            // Set under the lock so a BeginCapture on another thread sees it and does not arm
            // again.
            _disposed = true;
            _wanted = false;
            EndCapture();
        }

        // The timer is disposed outside the lock; a tick already running returns early because
        // _disposed is set.
        _watchdog.Dispose();
        System.Windows.Forms.Application.ThreadException -= _sdkThreadException;
        lock (_captureGate) DisposeCapture();
    }

    /// <summary>State of an in-flight enrollment; samples go to it until it completes.</summary>
    private sealed class EnrollmentSession
    {
        private const int TotalSamples = 4;

        private readonly IProgress<EnrollmentProgress> _progress;

        public DPFP.Processing.Enrollment Enroller { get; } = new();
        public TaskCompletionSource<byte[]?> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public EnrollmentSession(IProgress<EnrollmentProgress> progress) => _progress = progress;

        public void Report(byte[]? png, string status)
        {
            var remaining = (int)Enroller.FeaturesNeeded;
            // With 4 samples in total and FeaturesNeeded at 3, this reports 1 done and 3
            // remaining.
            _progress.Report(new EnrollmentProgress(Numbers.Clamp(TotalSamples - remaining, 0, TotalSamples), remaining, png, status));
        }
    }
}
