/*
 * Drives the access screen: fingerprint reader events, typed barcode text and polled ZK accesses
 * are each resolved to a member, run through the orchestrator on the thread pool, and shown as a
 * result that a timer later returns to idle. Reader and door events can arrive on other threads
 * and are marshalled to the UI dispatcher through OnUi. The Interlocked flags _processing,
 * _polling and _reloading keep access processing, ZK polling and template reloading from
 * overlapping. InitializeAsync must run once after construction to load templates, start the
 * reader and start the clock, reload and ZK timers; Dispose stops every timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BridaRia.App.Devices;
using BridaRia.App.Services;
using BridaRia.Core.Config;
using BridaRia.Core.Data;
using BridaRia.Core.Devices;
using BridaRia.Core.Domain;
using BridaRia.Core.Engagement;
using BridaRia.Core.Logging;
using BridaRia.Core.Media;
using BridaRia.Core.Rules;
using BridaRia.Core.Services;
using BridaRia.Core.Voice;
using BridaRia.Core.Web;

namespace BridaRia.App.ViewModels;

/// <summary>Estado y comandos de la pantalla principal de registro de acceso.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Floor for how long a result stays up: ShowResult takes the larger of this and the decision's
    /// own DisplayMilliseconds, so a result never clears in under 1.6 s.
    /// </summary>
    private const int MinimumResultMilliseconds = 1600;

    // Los momentos destacados (cumpleaños, regreso) se retienen mas que el
    // resultado normal para alcanzar a verse.
    private const int CelebrationMilliseconds = 5200;
    /// <summary>
    /// Applied in ShowResult whenever ShowMilestone is set, independently of the highlight's own
    /// display time.
    /// </summary>
    private const int MedalMilliseconds = 5200;
    /// <summary>
    /// Lifetime of a notice; the notice timer stops itself on its first tick, so each ShowNotice
    /// gets exactly one clearing.
    /// </summary>
    private const int NoticeMilliseconds = 2100;
    /// <summary>
    /// Every AppendTyped restarts this countdown; if 3 s pass with no more input the partial code
    /// is discarded by ClearTyped.
    /// </summary>
    private const int TypingTimeoutMilliseconds = 3000;
    /// <summary>
    /// Poll period for ZK accesses; the ZK timer is only started by InitializeAsync on ZK access
    /// screens.
    /// </summary>
    private const int ZkPollMilliseconds = 2000;

    /// <summary>
    /// Used to upper-case names and titles and to format the clock and the weekday and month names.
    /// </summary>
    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// The dispatcher of the thread that builds the view model; all timers tick on it and OnUi
    /// posts to it, so construction has to happen on the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly AccessSettings _settings;
    private readonly IAccessRepository _repo;
    private readonly IFingerprintRepository _fingerprints;
    private readonly AccessOrchestrator _orchestrator;
    private readonly BarcodeLookup _lookup;
    private readonly IFingerprintService _reader;
    private readonly PhotoLocator _photos;
    private readonly ILog _log;

    private readonly DispatcherTimer _clockTimer;
    private readonly DispatcherTimer _clearTimer;
    private readonly DispatcherTimer _noticeTimer;
    private readonly DispatcherTimer _typingTimer;
    private readonly DispatcherTimer _reloadTimer;
    private readonly DispatcherTimer _zkTimer;

    /// <summary>
    /// Raw characters from the barcode reader; TypedBuffer mirrors it for display and
    /// SubmitTypedAsync consumes it.
    /// </summary>
    private readonly StringBuilder _typed = new();
    /// <summary>
    /// 1 while ProcessMemberAsync is working on an access, 0 otherwise; a second access arriving
    /// meanwhile is dropped, and PollZkAsync skips its tick.
    /// </summary>
    private int _processing;
    /// <summary>
    /// Keeps async ZK poll ticks from overlapping when a poll takes longer than the timer period.
    /// </summary>
    private int _polling;
    /// <summary>
    /// Set while templates are loading; InitializeAsync and the reload timer both call
    /// ReloadTemplatesAsync, and whichever comes second returns at once.
    /// </summary>
    private int _reloading;

    [ObservableProperty] private string _clockText = "";
    [ObservableProperty] private string _dateText = "";
    [ObservableProperty] private string _gymTitle = "";
    [ObservableProperty] private string _gymSubtitle = "CONTROL DE ACCESO";
    [ObservableProperty] private ImageSource? _logo;
    [ObservableProperty] private string _readerLabel = "";
    [ObservableProperty] private bool _readerOnline;
    [ObservableProperty] private string _readerStatusText = "";
    [ObservableProperty] private string _prompt = "";
    /// <summary>
    /// Moves Idle → Searching on a captured sample, → Result in ShowResult, and back to Idle in
    /// Clear or on a failed match or error.
    /// </summary>
    [ObservableProperty] private ScreenState _state = ScreenState.Idle;
    [ObservableProperty] private string _statusLine = "";
    /// <summary>
    /// Fraction from 0 to 1 reported by the reader during identification.
    /// </summary>
    [ObservableProperty] private double _searchProgress;
    [ObservableProperty] private ImageSource? _fingerprintImage;

    [ObservableProperty] private string _memberName = "";
    [ObservableProperty] private string _memberCode = "";
    [ObservableProperty] private string _resultMessage = "";
    [ObservableProperty] private string _resultBadge = "";
    [ObservableProperty] private string _resultIcon = "";
    [ObservableProperty] private AccessTone _tone;
    [ObservableProperty] private Brush _toneBrush = Brushes.Transparent;
    [ObservableProperty] private ImageSource? _photo;
    [ObservableProperty] private string _initials = "";
    [ObservableProperty] private bool _isGranted;
    [ObservableProperty] private string _typedBuffer = "";
    [ObservableProperty] private bool _isTyping;
    [ObservableProperty] private string _noticeText = "";
    [ObservableProperty] private bool _isFingerprintBlocked;
    [ObservableProperty] private int _templatesCount;
    [ObservableProperty] private string _footerText = "";
    [ObservableProperty] private string _doorProblem = "";
    /// <summary>
    /// Set to true on the first recent entry; nothing in this class sets it back.
    /// </summary>
    [ObservableProperty] private bool _hasRecent;
    [ObservableProperty] private string _termsText = "";

    // Celebración: cumpleaños, hito de constancia o racha semanal.
    [ObservableProperty] private bool _hasCelebration;

    // Cumpleanos: el resultado se anuncia como una fiesta.
    [ObservableProperty] private bool _isBirthday;

    // Racha semanal.
    [ObservableProperty] private bool _hasStreak;

    // Modo ligero, sin animaciones. Se activa con EnableLightMode.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AnimationsEnabled))]
    private bool _isLightMode;

    /// <summary>Las animaciones se pausan en modo ligero: recibir a un socio no compite con ellas.</summary>
    public bool AnimationsEnabled => !IsLightMode;

    // Renovación de la membresía: su mensaje y color lo decide el motor de la regla.
    [ObservableProperty] private bool _hasRenewal;
    /// <summary>
    /// These renewal fields, and the milestone and chart fields below, are filled by ShowRenewal
    /// and ShowEngagement on every result.
    /// </summary>
    [ObservableProperty] private bool _isUrgent;
    [ObservableProperty] private string _renewalTitle = "";
    [ObservableProperty] private string _renewalDetail = "";

    // Momentos destacados del resultado: cumpleaños, renovación próxima a vencer,
    // regreso, racha semanal, hito de constancia y la gráfica de asistencia. Las promos
    // de renovación le aportan su imagen. Los decide el motor; la pantalla solo los
    // presenta. Ver MainViewModel.Highlights.cs.
    private readonly object _promoGate = new();
    [ObservableProperty] private string _milestoneTitle = "";
    [ObservableProperty] private string _milestoneDetail = "";
    [ObservableProperty] private string _motivationPhrase = "";
    [ObservableProperty] private string _chartCaption = "";
    /// <summary>
    /// Starts as an empty list so the chart binds to a non-null value before any motivation result
    /// arrives.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<int> _chartWeeks = Array.Empty<int>();
    [ObservableProperty] private string _softNoticeText = "";

    /// <summary>Las frases motivacionales que se rotan detrás de la gráfica.</summary>
    public MotivationPhrases Phrases { get; init; } = MotivationPhrases.Load("");

    /// <summary>Carpeta de promociones de renovación que se rota en la pantalla del socio.</summary>
    public ImageFolder RenewalPromos { get; init; } = ImageFolder.Empty;

    /// <summary>Solicitudes de registro de huella pendientes.</summary>
    public EnrollmentRequestWatcher? EnrollmentRequests { get; init; }

    /// <summary>
    /// Raised at the end of ShowResult, after the clear timer is armed; a throwing handler is
    /// logged and does not undo the result.
    /// </summary>
    public event Action<AccessResult>? ResultShown;
    public event Action? ResultCleared;
    public event Action? SearchStarted;
    public event Action<string>? NoticeShown;
    /// <summary>
    /// Carries null from the Enroll command (no member chosen) or the member found by a typed code.
    /// </summary>
    public event Action<Member?>? EnrollRequested;

    /// <summary>
    /// Stores dependencies, creates all timers stopped, and subscribes to reader and door events;
    /// nothing is started until InitializeAsync.
    /// </summary>
    public MainViewModel(AccessSettings settings, IAccessRepository repo,
        IFingerprintRepository fingerprints, AccessOrchestrator orchestrator,
        BarcodeLookup lookup, IFingerprintService reader, PhotoLocator photos,
        ILog log, string version)
    {
        _settings = settings;
        _repo = repo;
        _fingerprints = fingerprints;
        _orchestrator = orchestrator;
        _lookup = lookup;
        _reader = reader;
        _photos = photos;
        _log = log;
        Version = version;

        // InitializeAsync may replace this with the card prompt when the fingerprint reader is
        // unavailable.
        Prompt = settings.IdlePrompt;
        TermsText = settings.TermsText;
        Recent = new ObservableCollection<RecentAccessItem>();

        _clockTimer = CreateTimer(1000, (_, _) => UpdateClock());
        // ShowResult sets a new Interval before every Start, so the value given here is replaced
        // on each result.
        _clearTimer = CreateTimer(settings.ClearMilliseconds, (_, _) => Clear());
        // Stopping the sender inside its own tick makes this a one-shot timer that ShowNotice
        // re-arms.
        _noticeTimer = CreateTimer(NoticeMilliseconds, (s, _) =>
        {
            (s as DispatcherTimer)?.Stop();
            NoticeText = "";
        });
        _typingTimer = CreateTimer(TypingTimeoutMilliseconds, (_, _) => ClearTyped());
        // Seconds converted to milliseconds; CreateTimer then enforces its 100 ms minimum. Errors
        // are caught inside ReloadTemplatesAsync, so the async handler does not throw.
        _reloadTimer = CreateTimer(settings.TemplateReloadSeconds * 1000,
            async (_, _) => await ReloadTemplatesAsync());
        _zkTimer = CreateTimer(ZkPollMilliseconds, async (_, _) => await PollZkAsync());

        // Catalogo demo para que el simulador siempre tenga socios que seleccionar.
        if (_reader is SimulatedFingerprintService simulated && settings.DryRun)
        {
            // Lazy defers the member search until the simulator first needs fallback members and
            // runs it at most once; SafeSearchMembers returns an empty list on failure, so no
            // exception is cached.
            var demoMembers = new Lazy<IReadOnlyList<Member>>(SafeSearchMembers);
            simulated.FallbackMembers = () => demoMembers.Value;
        }

        // Reader events may fire on the reader's own thread; OnUi runs each handler on the
        // dispatcher so bound properties change on the UI thread.
        _reader.SampleCaptured += (_, e) => OnUi(() => OnSampleCaptured(e));
        // Zero total is mapped to 0 to avoid dividing by zero; for example Current 3 of Total 12
        // gives 0.25.
        _reader.IdentificationProgress += (_, e) => OnUi(() =>
            SearchProgress = e.Total == 0 ? 0 : (double)e.Current / e.Total);
        _reader.IdentificationCompleted += (_, e) => OnUi(() => OnIdentificationCompleted(e));
        _reader.ReaderStatusChanged += (_, e) => OnUi(() => OnReaderStatus(e));
        // The door problem text is re-read from the orchestrator rather than passed in the event.
        _orchestrator.DoorProblemChanged += () => OnUi(RefreshDoor);
    }

    public string Version { get; }
    public ObservableCollection<RecentAccessItem> Recent { get; }
    public bool ShowRecent => !_settings.HideRecentMembers;
    public bool ShowTestButtons => _settings.TestPassButtons;
    /// <summary>
    /// The enroll button needs both the setting and a screen that actually uses the fingerprint
    /// reader.
    /// </summary>
    public bool ShowEnrollButton => _settings.ShowEnrollButton && _settings.UsesFingerprintReader;
    public bool ShowMinimize => _settings.AllowMinimize;
    public bool ShowBlockToggle => _settings.FingerprintRegistration && _settings.UsesFingerprintReader;
    public bool IsSimulated => _reader is SimulatedFingerprintService && _settings.UsesFingerprintReader;
    public bool IsDemo => _settings.DryRun;

    /// <summary>
    /// Cuánto tiempo retener el resultado del acceso mientras se lee en voz alta el aviso
    /// de renovación, para que no quede recortado. Cero cuando no hay voz de renovación.
    /// Ver RenewalVoiceScript.
    /// </summary>
    public TimeSpan RenewalVoiceHold { get; init; }

    /// <summary>
    /// One-way switch: no code here sets IsLightMode back to false. The footer only shows "MODO
    /// LIGERO" after the next template reload rebuilds it.
    /// </summary>
    public void EnableLightMode(string reason)
    {
        IsLightMode = true;
        _log.Info("Modo ligero activado: " + reason);
    }

    public async Task InitializeAsync()
    {
        // The clock is filled immediately so the screen does not wait a full second for its first
        // tick.
        UpdateClock();
        _clockTimer.Start();

        Logo = _photos.FindLogo();
        LoadBranch();
        LoadReaderLabel();
        RefreshDoor();
        // Templates are loaded into the reader before it is started; the await leaves the
        // remaining steps on the UI context.
        await ReloadTemplatesAsync();

        _reader.Start();
        // Availability is read after Start, since it reflects whether the reader came up.
        ReaderOnline = _reader.IsAvailable;
        ReaderStatusText = DescribeReader();
        // A screen meant for fingerprints whose reader did not start falls back to asking for the
        // card.
        if (_settings.UsesFingerprintReader && !_reader.IsAvailable)
            Prompt = "PASA TU TARJETA";

        _reloadTimer.Start();
        if (_settings.IsZkAccessScreen) _zkTimer.Start();
    }

    private void LoadBranch()
    {
        try
        {
            // Title precedence: configured GymName if non-empty, else the branch's GymName, else
            // the branch name, else the literal; with no setting and no branch row the literal is
            // used.
            var branch = _repo.GetBranch(_settings.BranchId);
            var title = _settings.GymName.Length > 0 ? _settings.GymName : branch?.GymName ?? "";
            if (title.Length == 0) title = branch?.Branch ?? "IXVEREN MEMBERS";
            GymTitle = title.ToUpper(Spanish);
            // With a branch name such as "Centro" the subtitle becomes "CENTRO  •  CONTROL DE
            // ACCESO"; with none it stays plain.
            GymSubtitle = branch is null || branch.Value.Branch.Length == 0
                ? "CONTROL DE ACCESO"
                : branch.Value.Branch.ToUpper(Spanish) + "  •  CONTROL DE ACCESO";
        }
        catch (Exception ex)
        {
            // On failure only the title is reset; the subtitle keeps whatever it held, initially
            // "CONTROL DE ACCESO".
            _log.Error("No se pudo leer la sucursal", ex);
            GymTitle = "IXVEREN MEMBERS";
        }
    }

    // Etiqueta del lector: nombre del lector + código de versión.
    private void LoadReaderLabel()
    {
        var readerName = "";
        // A ReaderId of zero or less skips the lookup, leaving an empty name.
        if (_settings.ReaderId > 0)
        {
            // A missing name in the repository falls back to "Lector " plus the id, same as a read
            // error.
            try { readerName = _repo.GetReaderName(_settings.ReaderId) ?? $"Lector {_settings.ReaderId}"; }
            catch (Exception ex)
            {
                _log.Warn("No se pudo leer el nombre del lector: " + ex.Message);
                readerName = $"Lector {_settings.ReaderId}";
            }
        }
        // Trim drops the leading space left when readerName is empty, so the label then starts
        // with "Ver.".
        ReaderLabel = (readerName + " Ver. " + Version).Trim()
            + (_settings.IsSqlServerFingerprints ? " (SQL Server)" : "");
    }

    private string DescribeReader()
    {
        // Screens without a fingerprint reader never reach the availability checks.
        if (!_settings.UsesFingerprintReader)
            return _settings.IsZkAccessScreen ? "LECTOR ZK" : "SOLO TARJETA";
        if (!_reader.IsAvailable) return "LECTOR NO DISPONIBLE";
        if (!IsSimulated) return "LECTOR LISTO";
        // Only the simulated reader exposes its own description on screen.
        return _reader.Description.ToUpper(Spanish);
    }

    public async Task ReloadTemplatesAsync()
    {
        // Exchange returns the previous value; a 1 means another reload is running, and this call
        // returns without waiting for it.
        if (Interlocked.Exchange(ref _reloading, 1) == 1) return;
        try
        {
            // The database read and the push into the reader both run on the thread pool; the
            // count and footer are set after the await.
            var loaded = await Task.Run(() =>
            {
                var templates = _fingerprints.LoadTemplates(_settings.TemplateDays, _settings.OrderByHour);
                _reader.LoadTemplates(templates);
                return templates.Count;
            });
            TemplatesCount = loaded;
            FooterText = $"IxverenMembers Huella {Version}  •  {TemplatesCount} huellas en memoria"
                + (IsDemo ? "  •  MODO DEMO" : "")
                + (IsLightMode ? "  •  MODO LIGERO" : "");
            _log.Info($"Huellas cargadas: {TemplatesCount}");
        }
        catch (Exception ex)
        {
            _log.Error("No se pudieron cargar las huellas", ex);
            // On failure TemplatesCount keeps its previous value; only the footer reports the
            // error.
            FooterText = "IxverenMembers Huella " + Version + "  •  ERROR AL CARGAR HUELLAS";
        }
        finally { Interlocked.Exchange(ref _reloading, 0); }
    }

    private void OnSampleCaptured(SampleCapturedEventArgs e)
    {
        // A new finger during a result ends that result first (timer stopped, ResultCleared
        // raised) before searching begins.
        if (State == ScreenState.Result) Clear();
        // Samples without PNG data leave no fingerprint picture.
        FingerprintImage = e.ImagePng is null ? null : ImageLoader.FromBytes(e.ImagePng);
        SearchProgress = 0;
        StatusLine = "BUSCANDO HUELLA";
        State = ScreenState.Searching;
        SearchStarted?.Invoke();
    }

    private void OnIdentificationCompleted(IdentificationCompletedEventArgs e)
    {
        // No match returns straight to idle; BadQuality chooses between asking to reposition the
        // finger and reporting an unknown print.
        if (e.Match is null)
        {
            State = ScreenState.Idle;
            StatusLine = "";
            FingerprintImage = null;
            ShowNotice(e.BadQuality ? "COLOCA BIEN TU DEDO" : "HUELLA NO IDENTIFICADA");
            return;
        }
        var member = e.Match.Member;
        // Fire-and-forget is acceptable because ProcessMemberAsync catches its own errors. Outside
        // DryRun the matched template is touched inside the background task, after Process.
        _ = ProcessMemberAsync(member,
            afterProcess: _settings.DryRun ? null : () => _fingerprints.TouchTemplate(member));
    }

    private void OnReaderStatus(ReaderStatusEventArgs e)
    {
        switch (e.Status)
        {
            // Connected recomputes the full description rather than a fixed text, so simulated and
            // ZK cases keep their own labels.
            case ReaderEvent.Connected:
                ReaderOnline = true;
                ReaderStatusText = DescribeReader();
                break;
            case ReaderEvent.Disconnected:
                ReaderOnline = false;
                ReaderStatusText = "LECTOR DESCONECTADO";
                break;
            case ReaderEvent.FingerTouched:
                // Finger presence only updates the status line while idle, so it never overwrites
                // the searching or result text.
                if (State == ScreenState.Idle) StatusLine = "LEYENDO";
                break;
            case ReaderEvent.FingerGone:
                if (State == ScreenState.Idle) StatusLine = "";
                break;
        }
    }

    // ----- mostrar resultado -----

    public async Task<bool> ShowCodeAsync(string code,
        Func<AccessResult, AccessResult>? demoOverride = null)
    {
        // Lookup runs off the UI thread; an exception from Find is not caught here and reaches the
        // caller. A false result means the code matched no member.
        var member = await Task.Run(() => _lookup.Find(code));
        if (member is null) return false;
        await ProcessMemberAsync(member, demoOverride: demoOverride);
        return true;
    }

    private async Task ProcessMemberAsync(Member member, bool fromZk = false,
        Action? afterProcess = null,
        Func<AccessResult, AccessResult>? demoOverride = null)
    {
        // A concurrent access is dropped with a notice, not queued.
        if (Interlocked.Exchange(ref _processing, 1) == 1)
        {
            ShowNotice("ESPERA UN MOMENTO");
            return;
        }
        try
        {
            AccessResult result;
            ResultImages images;
            try
            {
                result = await Task.Run(() =>
                {
                    // Runs on the thread pool; only a granted result in DryRun can be replaced by
                    // demoOverride.
                    var processed = _orchestrator.Process(member, fromZk);
                    // En modo demo un resultado permitido puede cambiarse por el momento
                    // destacado que se quiere exhibir.
                    if (demoOverride is not null && _settings.DryRun && processed.IsGranted)
                        processed = AccessOrchestrator.WithHighlightTone(demoOverride(processed));
                    // Se actualiza la fecha de la huella; un error aquí no detiene el acceso.
                    try { afterProcess?.Invoke(); }
                    catch (Exception ex) { _log.Warn("No se pudo actualizar la fecha de la huella: " + ex.Message); }
                    return processed;
                });
                // Images are loaded after the result is known because LoadPromo needs the result
                // to decide on a renewal promo.
                images = await Task.Run(() => LoadImages(result));
                // Back on the calling context after the await; callers run on the UI thread, so
                // bound properties are set there.
                ShowResult(result, images);
            }
            catch (Exception ex)
            {
                // Failures from Process, LoadImages or ShowResult end up here; afterProcess errors
                // are caught inside the task and never arrive.
                _log.Error("Error al procesar el acceso", ex);
                State = ScreenState.Idle;
                ShowNotice("ERROR AL VALIDAR, INTENTA DE NUEVO");
                return;
            }
        }
        finally
        {
            // Released in finally so the early return from the catch also frees the next access.
            Interlocked.Exchange(ref _processing, 0);
        }
    }

    private async Task PollZkAsync()
    {
        // CompareExchange with equal values is an atomic read of _processing; when it is 1, the ||
        // stops before _polling is touched.
        if (Interlocked.CompareExchange(ref _processing, 0, 0) == 1
            || Interlocked.Exchange(ref _polling, 1) == 1)
            return;
        try
        {
            var results = await Task.Run(() =>
            {
                var accesses = _repo.PollZkAccesses();
                var processed = new List<AccessResult>();
                // Old rows are purged only when at least one new access arrived.
                if (accesses.Count > 0) _repo.PurgeOldZkAccesses();
                foreach (var access in accesses)
                {
                    // ZK accesses are processed with fromZk true; one failing access is logged and
                    // the rest continue.
                    try { processed.Add(_orchestrator.Process(access.Member, true)); }
                    catch (Exception ex)
                    {
                        _log.Error($"Error al procesar el acceso ZK {access.IdAccesoZK} de {access.Member.DisplayName}", ex);
                    }
                    finally { _repo.DeleteZkAccess(access.IdAccesoZK); }
                }
                return processed;
            });
            if (results.Count > 0)
            {
                // Only the last access is displayed; with three accesses in one poll all three are
                // processed, and the screen shows the third.
                var last = results[^1];
                var images = await Task.Run(() => LoadImages(last));
                ShowResult(last, images);
            }
        }
        catch (Exception ex)
        {
            _log.Error("Error al leer accesos ZK", ex);
        }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    private void ShowResult(AccessResult result, ResultImages images)
    {
        var m = result.Member;
        var highlight = AccessHighlights.For(result);
        MemberName = m.Name.ToUpper(Spanish);
        MemberCode = m.Code;
        ResultMessage = result.Message;
        Tone = result.Tone;
        // A pending waiver overrides the tone colour with the urgent brush.
        ToneBrush = result.PendingWaiver ? BrushFor(AccessTone.Urgent) : BrushFor(result.Tone);
        IsGranted = result.IsGranted;
        Photo = images.Photo;
        PromoImage = images.Promo;
        Initials = m.Initials;
        (ResultBadge, ResultIcon) = Describe(result);
        // ShowHighlight sets HasStreak and ShowMilestone, which the display-time calculation below
        // reads, so it must run first.
        ShowHighlight(result, highlight);
        StatusLine = "";
        State = ScreenState.Result;

        // Newest entries go first, and the list is trimmed from the end to RecentCount; with
        // RecentCount 5 and five items, the insert makes six and the oldest is removed.
        if (ShowRecent)
        {
            var (tag, tagIcon) = CardTag(result);
            Recent.Insert(0, RecentAccessItem.From(result, ToneBrush, images.Photo, tag, tagIcon));
            while (Recent.Count > _settings.RecentCount) Recent.RemoveAt(Recent.Count - 1);
            HasRecent = true;
        }

        _clearTimer.Stop();
        // Display time is the largest applicable value: decision 2000 with a Streak highlight
        // gives 4200, then HasStreak raises it to 5200.
        var displayMilliseconds = Math.Max(result.Decision.DisplayMilliseconds, MinimumResultMilliseconds);
        displayMilliseconds = Math.Max(displayMilliseconds, HighlightDisplayMilliseconds(highlight));
        if (HasStreak) displayMilliseconds = Math.Max(displayMilliseconds, CelebrationMilliseconds);
        if (ShowMilestone) displayMilliseconds = Math.Max(displayMilliseconds, MedalMilliseconds);
        // The voice hold only counts when it is positive and the renewal voice script applies to
        // this result.
        if (RenewalVoiceHold > TimeSpan.Zero && RenewalVoiceScript.Applies(result))
            displayMilliseconds = Math.Max(displayMilliseconds, (int)RenewalVoiceHold.TotalMilliseconds);
        // Stop, new Interval and Start restart the countdown from now, so a result replacing
        // another gets its full time.
        _clearTimer.Interval = TimeSpan.FromMilliseconds(displayMilliseconds);
        _clearTimer.Start();

        // La vista anima el resultado; un error ahí no debe tumbar el acceso.
        try { ResultShown?.Invoke(result); }
        catch (Exception ex) { _log.Error("Error al animar el resultado", ex); }
    }

    /// <summary>
    /// Only the search state is reset; member fields keep their values and the view uses
    /// ResultCleared to hide them.
    /// </summary>
    private void Clear()
    {
        _clearTimer.Stop();
        State = ScreenState.Idle;
        StatusLine = "";
        FingerprintImage = null;
        SearchProgress = 0;
        ResultCleared?.Invoke();
    }

    private void ShowNotice(string text)
    {
        NoticeText = text;
        NoticeShown?.Invoke(text);
        // Restarting the timer gives the latest notice its full 2.1 s even if another notice was
        // showing.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    // ----- lector de barras -----

    /// <summary>Texto recibido del lector de barras (onda HID de teclado).</summary>
    public void AppendTyped(string text)
    {
        // Control characters such as line breaks from the scanner are dropped; everything else is
        // kept for SubmitTypedAsync to clean.
        foreach (var c in text)
            if (!char.IsControl(c)) _typed.Append(c);
        TypedBuffer = _typed.ToString();
        IsTyping = TypedBuffer.Length > 0;
        _typingTimer.Stop();
        _typingTimer.Start();
    }

    public void ClearTyped()
    {
        _typingTimer.Stop();
        _typed.Clear();
        TypedBuffer = "";
        IsTyping = false;
    }

    public async Task SubmitTypedAsync()
    {
        // The buffer is read and cleared before any await, so characters scanned meanwhile start a
        // new code.
        var code = BarcodeLookup.Clean(_typed.ToString());
        ClearTyped();
        // A code that cleans to nothing is ignored silently.
        if (code.Length == 0) return;

        // Log text only: a 40-character code is logged as its first 32 characters plus an
        // ellipsis.
        var shown = code.Length > 32 ? code[..32] + "…" : code;

        if (!BarcodeLookup.IsValid(code))
        {
            _log.Warn("Código tecleado con caracteres no permitidos: " + shown);
            ShowNotice("CÓDIGO NO VÁLIDO");
            return;
        }

        _log.Info("Código tecleado: " + shown);
        Member? m;
        // A lookup failure gets its own notice, distinct from an unknown code.
        try { m = await Task.Run(() => _lookup.Find(code)); }
        catch (Exception ex)
        {
            _log.Error("Error al buscar el código " + shown, ex);
            ShowNotice("ERROR AL BUSCAR EL CÓDIGO");
            return;
        }

        if (m is null)
        {
            ShowNotice("CÓDIGO NO ENCONTRADO");
        }
        else if (!m.HasNoFingerprint && !_settings.MemberWithCard)
        {
            await ProcessMemberAsync(m);
        }
        else if (_settings.FingerprintRegistration)
        {
            EnrollRequested?.Invoke(m);
        }
        else
        {
            await ProcessMemberAsync(m);
        }
    }

    // ----- puerta y comandos -----

    private void RefreshDoor()
    {
        // Mirrors the orchestrator's current door problem text for binding.
        DoorProblem = _orchestrator.DoorProblem;
    }

    [RelayCommand]
    private async Task OpenDoorAsync()
    {
        try
        {
            var opened = await _orchestrator.OpenDoorManuallyAsync();
            ShowNotice(opened ? "PUERTA ABIERTA" : "NO SE PUDO ABRIR LA PUERTA");
        }
        catch (Exception ex)
        {
            // Errors are only logged; the screen shows no notice for them.
            _log.Error("Error al abrir la puerta", ex);
        }
    }

    [RelayCommand]
    private async Task CloseDoorAsync()
    {
        try
        {
            await _orchestrator.CloseDoorAsync();
            ShowNotice("PUERTA CERRADA");
        }
        catch (Exception ex)
        {
            _log.Error("Error al cerrar la puerta", ex);
        }
    }

    [RelayCommand]
    private void Enroll()
    {
        // Null asks the view to open enrollment with no member preselected.
        EnrollRequested?.Invoke(null);
    }

    public EnrollViewModel CreateEnrollViewModel(Member? preselected, long? requestId = null)
    {
        // The watcher's Hold is called before the enroll view model is built; the watcher and
        // request id are passed on to it.
        EnrollmentRequests?.Hold();
        return new EnrollViewModel(_fingerprints, _reader, _log, preselected, EnrollmentRequests, requestId);
    }

    [RelayCommand]
    private void ResetReader()
    {
        if (!_settings.UsesFingerprintReader)
        {
            ShowNotice("ESTA PANTALLA NO USA LECTOR");
            return;
        }
        _log.Info("Reinicio del lector pedido con F7");
        _reader.Reset();
        ReaderOnline = _reader.IsAvailable;
        // A blocked fingerprint keeps its blocked label after a reset.
        ReaderStatusText = IsFingerprintBlocked ? "HUELLA BLOQUEADA" : DescribeReader();
        ShowNotice(_reader.IsAvailable ? "LECTOR REINICIADO" : "LECTOR NO DISPONIBLE");
    }

    [RelayCommand]
    private void Minimize()
    {
        var window = Application.Current.MainWindow;
        if (window is not null) window.WindowState = WindowState.Minimized;
    }

    [RelayCommand]
    private void Exit()
    {
        Application.Current.Shutdown();
    }

    [RelayCommand]
    private void ToggleBlock()
    {
        // Blocking stops the reader; unblocking starts it again and restores the normal
        // description.
        IsFingerprintBlocked = !IsFingerprintBlocked;
        if (IsFingerprintBlocked)
        {
            _reader.Stop();
            ReaderStatusText = "HUELLA BLOQUEADA";
            return;
        }
        _reader.Start();
        ReaderStatusText = DescribeReader();
    }

    [RelayCommand]
    private void Simulate(string mode)
    {
        // Passes false for mode "unknown" (any case) and true for anything else; real readers
        // ignore the command.
        if (_reader is SimulatedFingerprintService simulated)
            simulated.SimulateScan(!string.Equals(mode, "unknown", StringComparison.OrdinalIgnoreCase));
    }

    private IReadOnlyList<Member> SafeSearchMembers()
    {
        try
        {
            // Empty search text with false, used only to feed the simulator's demo catalogue.
            return _fingerprints.SearchMembers("", false);
        }
        catch (Exception ex)
        {
            _log.Warn("No se pudieron cargar socios para el simulador: " + ex.Message);
            return Array.Empty<Member>();
        }
    }

    private void UpdateClock()
    {
        // Local time, formatted in Spanish for both the clock and the long date.
        var now = DateTime.Now;
        ClockText = now.ToString("HH:mm:ss", Spanish);
        var date = now.ToString("dddd, d 'de' MMMM 'de' yyyy", Spanish);
        // The es-MX weekday name comes out lowercase, so only its first letter is raised.
        DateText = char.ToUpper(date[0], Spanish) + date[1..];
    }

    // ----- textos y colores del resultado -----

    private static (string Tag, string Icon) CardTag(AccessResult result)
    {
        // Denials whose message starts with "SOCIO VENCIO" are tagged as expired; every other
        // denial as denied.
        if (!result.IsGranted)
            return (result.Message.StartsWith("SOCIO VENCIO", StringComparison.Ordinal) ? "VENCIDO" : "DENEGADO", "Cancel");
        // Checks run in order: denial, employee, pending waiver, then renewal tones, so an
        // employee never shows a waiver tag.
        if (result.Tone == AccessTone.Employee)
            return ("EMPLEADO", "Employee");
        if (result.PendingWaiver)
            return ("FIRMAR RESPONSIVA", "Renew");
        if (result.Tone is AccessTone.Warning or AccessTone.Urgent)
        {
            var daysLeft = result.DaysLeft;
            // Days left drive the tag: 0 is the last day, 1 is tomorrow, 3 reads "VENCE EN 3
            // DÍAS".
            var tag = daysLeft switch
            {
                0 => "RENUEVA HOY  •  ÚLTIMO DÍA",
                1 => "RENUEVA  •  VENCE MAÑANA",
                _ => $"RENUEVA  •  VENCE EN {daysLeft} DÍAS",
            };
            return (tag, "Renew");
        }
        // Any other granted result takes its tag from the engagement data.
        return EngagementTexts.CardTag(result.Engagement);
    }

    private static (string Badge, string Icon) Describe(AccessResult result)
    {
        // Denial comes first and a pending waiver next, so tone only matters for a clean granted
        // result.
        if (!result.IsGranted)
            return ("ACCESO DENEGADO", "Cancel");
        if (result.PendingWaiver)
            return ("ACCESO PERMITIDO  •  FIRMA TU RESPONSIVA", "Warning");
        return result.Tone switch
        {
            AccessTone.Warning => ("ACCESO PERMITIDO  •  PRÓXIMO A VENCER", "Warning"),
            AccessTone.Urgent => ("ACCESO PERMITIDO  •  RENUEVA HOY", "Warning"),
            AccessTone.Employee => ("ACCESO PERMITIDO  •  EMPLEADO", "Employee"),
            AccessTone.Comeback => ("ACCESO PERMITIDO", "Heart"),
            _ => ("ACCESO PERMITIDO", "Check"),
        };
    }

    /// <summary>
    /// Maps a tone to a resource key; an unmapped tone or a missing resource yields a new
    /// near-black solid brush.
    /// </summary>
    private static Brush BrushFor(AccessTone tone)
    {
        var key = tone switch
        {
            AccessTone.Green => "GreenBrush",
            AccessTone.Warning => "OrangeBrush",
            AccessTone.Urgent => "RedBrush",
            AccessTone.Denied => "RedDeepBrush",
            AccessTone.Employee => "EmployeeBrush",
            AccessTone.Comeback => "ComebackBrush",
            _ => null,
        };
        // Application.Current can be null when no WPF application is running, which also falls
        // through to the default brush.
        if (key is not null && Application.Current?.TryFindResource(key) is Brush brush)
            return brush;
        return new SolidColorBrush(Color.FromRgb(20, 20, 24));
    }

    private DispatcherTimer CreateTimer(int milliseconds, EventHandler handler)
    {
        // Timers tick on the captured UI dispatcher and are returned stopped; intervals under 100
        // ms are raised to 100.
        var timer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(Math.Max(100, milliseconds))
        };
        timer.Tick += handler;
        return timer;
    }

    private void OnUi(Action action)
    {
        // Runs at once when already on the UI thread, otherwise queues the action without waiting.
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Only stops the six timers; reader and orchestrator event subscriptions stay attached.
    /// </summary>
    public void Dispose()
    {
        _clockTimer.Stop();
        _clearTimer.Stop();
        _noticeTimer.Stop();
        _typingTimer.Stop();
        _reloadTimer.Stop();
        _zkTimer.Stop();
    }
}
