/*
 * Drives fingerprint enrolment: a search fills Results on a background thread, the user picks a
 * member, and the capture command asks the reader for a template while showing each sample image
 * as it arrives, then saves the template through the repository. When built with a request watcher
 * and an id, progress and the final outcome are mirrored to that remote request, and a progress
 * report that returns true cancels the local capture. The _requestFinished flag lets only one
 * final state through, and OnWindowClosed reports cancellation and releases the watcher.
 * CanCapture is computed, so it is raised by hand whenever Selected, IsCapturing or IsSaved
 * change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BridaRia.App.Services;
using BridaRia.Core.Data;
using BridaRia.Core.Devices;
using BridaRia.Core.Domain;
using BridaRia.Core.Logging;
using BridaRia.Core.Web;

namespace BridaRia.App.ViewModels;

/// Registrar una huella: buscar un socio o empleado y tomar 4 lecturas del lector.
public sealed partial class EnrollViewModel : ObservableObject
{
    /// <summary>
    /// Fixes the number of image slots and the total shown in status text; progress indexes Samples
    /// with it.
    /// </summary>
    public const int SampleCount = 4;
    private readonly IFingerprintRepository _fingerprints;
    private readonly IFingerprintService _reader;
    private readonly ILog _log;
    /// <summary>
    /// Token source of the running capture, null when none runs, so CancelCapture then only changes
    /// the status.
    /// </summary>
    private CancellationTokenSource? _capture;
    /// <summary>
    /// Bumped by every search; a search whose number is no longer the latest drops its results.
    /// </summary>
    private int _searchSequence;
    private readonly EnrollmentRequestWatcher? _requests;
    private readonly long? _requestId;
    /// <summary>
    /// Once set, ReportRemote and FinishRemote send nothing more for this request.
    /// </summary>
    private bool _requestFinished;

    public EnrollViewModel(IFingerprintRepository fingerprints, IFingerprintService reader, ILog log,
        Member? preselected,
        EnrollmentRequestWatcher? requests = null, long? requestId = null)
    {
        _fingerprints = fingerprints;
        _reader = reader;
        _log = log;
        _requests = requests;
        _requestId = requestId;

        // Samples starts with SampleCount null entries so progress can replace slots by index
        // instead of adding.
        Samples = new ObservableCollection<System.Windows.Media.ImageSource?>(Enumerable.Repeat<System.Windows.Media.ImageSource?>(null, SampleCount));
        Results = new ObservableCollection<Member>();
        // A preselected member goes into Results and is selected, so capture can start without a
        // search.
        if (preselected != null)
        {
            Results.Add(preselected);
            Selected = preselected;
        }
    }

    public ObservableCollection<Member> Results { get; }
    public ObservableCollection<System.Windows.Media.ImageSource?> Samples { get; }

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _searchEmployees;
    [ObservableProperty] private Member? _selected;
    [ObservableProperty] private bool _isCapturing;
    [ObservableProperty] private bool _isSaved;
    [ObservableProperty] private int _samplesDone;
    [ObservableProperty] private string _status = "Busca al socio y selecciónalo para capturar su huella.";

    /// <summary>
    /// Switching between members and employees reruns the search; the task is discarded because
    /// SearchAsync catches its own errors.
    /// </summary>
    partial void OnSearchEmployeesChanged(bool value) => _ = SearchAsync();

    public bool CanCapture => Selected != null && !IsCapturing && !IsSaved;

    /// <summary>Made for an enrolment request from the web panel.</summary>
    public bool IsRemoteRequest => _requestId is not null;

    public string SelectedLabel => Selected != null ? $"{Selected.Code}  •  {Selected.Name}" : "Ningún socio seleccionado";

    /// <summary>
    /// Choosing another member clears IsSaved so capture is allowed again.
    /// </summary>
    partial void OnSelectedChanged(Member? value)
    {
        OnPropertyChanged(nameof(CanCapture));
        OnPropertyChanged(nameof(SelectedLabel));
        IsSaved = false;
    }

    partial void OnIsCapturingChanged(bool value) => OnPropertyChanged(nameof(CanCapture));

    partial void OnIsSavedChanged(bool value) => OnPropertyChanged(nameof(CanCapture));

    /// Avisa a la ventana que la huella quedó guardada (la BD ya se actualizó).
    public event Action? TemplateSaved;

    [RelayCommand]
    public async Task SearchAsync()
    {
        // Example: searches 1 and 2 start; when search 1 returns, 1 differs from the current 2, so
        // its results are thrown away.
        int sequence = Interlocked.Increment(ref _searchSequence);
        try
        {
            // Bound values are read on the calling thread before the query moves to a background
            // task.
            string text = SearchText;
            bool employees = SearchEmployees;
            var found = await Task.Run(() => _fingerprints.SearchMembers(text, employees));
            if (sequence != Volatile.Read(ref _searchSequence)) return;
            Results.Clear();
            foreach (var member in found) Results.Add(member);
            Status = $"{Results.Count} registros";
        }
        catch (Exception ex)
        {
            _log.Error("Error al buscar socios para registro de huella", ex);
            Status = "Error al buscar: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task StartCaptureAsync()
    {
        if (Selected == null || IsCapturing) return;
        // The member is kept locally so changing the selection mid-capture can't change who
        // receives the template.
        var member = Selected;
        ResetSamples();
        IsCapturing = true;
        Status = "Coloca el dedo en el lector (captura 1 de 4)";
        _capture = new CancellationTokenSource();
        // Callbacks and background reports hold this local reference because _capture is set to
        // null in finally.
        var capture = _capture;
        ReportRemote(EnrollmentState.Capturing, 0, "Coloca el dedo en el lector", capture);

        // Progress<T> runs this callback on the synchronization context captured when it is
        // constructed, here the one the command runs on.
        var progress = new Progress<EnrollmentProgress>(p =>
        {
            // SampleIndex is 1-based: index 2 fills Samples[1]; 0 or anything above SampleCount
            // shows no image.
            if (p.ImagePng != null && p.SampleIndex > 0 && p.SampleIndex <= SampleCount)
                Samples[p.SampleIndex - 1] = ImageLoader.FromBytes(p.ImagePng, 320);
            SamplesDone = p.SampleIndex;
            // Example: SampleIndex 1 with 3 remaining shows "(captura 2 de 4)"; at index 4 or with
            // none remaining only the reader's status shows.
            Status = p.SamplesRemaining > 0 && p.SampleIndex < SampleCount
                ? $"{p.Status} (captura {Math.Min(p.SampleIndex + 1, SampleCount)} de {SampleCount})"
                : p.Status;
            ReportRemote(EnrollmentState.Capturing, p.SampleIndex, Status, capture);
        });

        try
        {
            byte[]? template = await _reader.EnrollAsync(progress, _capture.Token);
            // A null template ends the capture without saving; if it was cancelled, the status
            // from CancelCapture stays and the remote request gets Cancelled instead of Failed.
            if (template == null)
            {
                if (!_capture.IsCancellationRequested)
                    Status = "No se pudo capturar la huella.";
                FinishRemote(_capture.IsCancellationRequested ? EnrollmentState.Cancelled : EnrollmentState.Failed, SamplesDone, Status);
                return;
            }

            // Todo lo que toca la BD sale del hilo de la UI, que no debe congelarse.
            await Task.Run(() => _fingerprints.SaveTemplate(member, template));
            // IsSaved blocks further capture until NewCapture or a new selection clears it.
            IsSaved = true;
            Status = "Huella de " + member.Name + " guardada correctamente.";
            FinishRemote(EnrollmentState.Saved, SampleCount, Status);
            // Raised only after the save task has finished.
            TemplateSaved?.Invoke();
        }
        catch (Exception ex)
        {
            _log.Error("Error al registrar la huella", ex);
            Status = "Error al guardar la huella: " + ex.Message;
            FinishRemote(EnrollmentState.Failed, SamplesDone, Status);
        }
        finally
        {
            // Runs on every path, so the token source is disposed and CanCapture is restored even
            // after errors.
            IsCapturing = false;
            _capture.Dispose();
            _capture = null;
        }
    }

    [RelayCommand]
    private void CancelCapture()
    {
        // Only signals the token; cleanup happens in StartCaptureAsync's finally.
        _capture?.Cancel();
        Status = "Captura cancelada.";
    }

    [RelayCommand]
    private void NewCapture()
    {
        IsSaved = false;
        ResetSamples();
        Status = "Listo para capturar de nuevo.";
    }

    /// <summary>
    /// Sends progress fire-and-forget on a background task; a true result is treated as a web
    /// cancellation, which marks the request finished and cancels the capture, ignoring
    /// ObjectDisposedException because the capture may already have ended.
    /// </summary>
    private void ReportRemote(string state, int samples, string message, CancellationTokenSource capture)
    {
        if (_requests == null || _requestId is not { } id || _requestFinished) return;
        _ = Task.Run(() =>
        {
            if (_requests.ReportProgress(id, state, samples, message) && !capture.IsCancellationRequested)
            {
                _log.Info($"Solicitud de huella {id} cancelada desde la web");
                _requestFinished = true;
                try { capture.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        });
    }

    /// <summary>
    /// The flag is set before sending, so only the first final state is reported; closing the
    /// window after a save sends nothing more.
    /// </summary>
    private void FinishRemote(string state, int samples, string message)
    {
        if (_requests == null || _requestId is not { } id || _requestFinished) return;
        _requestFinished = true;
        _ = Task.Run(() => _requests.ReportProgress(id, state, samples, message));
    }

    /// <summary>
    /// Reports the request as cancelled unless a final state was already sent, then releases the
    /// watcher.
    /// </summary>
    public void OnWindowClosed()
    {
        FinishRemote(EnrollmentState.Cancelled, SamplesDone, "Se cerró la ventana de registro en la PC");
        _requests?.Release();
    }

    /// <summary>
    /// Clears every image slot and the counter before a new capture.
    /// </summary>
    private void ResetSamples()
    {
        for (int i = 0; i < SampleCount; i++) Samples[i] = null;
        SamplesDone = 0;
    }
}
