using System.Globalization;
using System.Text.Json;
using BridaRia.Core.Domain;
using BridaRia.Core.Logging;
using BridaRia.Core.Services;

namespace BridaRia.Core.Web;

/// <summary>
/// Keeps this lector in step with the web server of the gym it belongs to: members,
/// employees, fingerprints, the visit history and the photos go down every <see cref="WebSettings.SyncSeconds"/>;
/// the visits recorded locally go up. Buffer-less on purpose — a failed cycle leaves the local
/// copy as it was and the next one retries; a person is only told when the condition starts or
/// clears, never every retry. The admin client skips the shared-database blocks entirely.
/// </summary>
public sealed class WebSync : IDisposable
{
    /// <summary>
    /// Exposed for callers outside this file; nothing here reads it.
    /// </summary>
    public const int DefaultPriority = 2;

    private const int VisitsPerUpload = 500;
    private const int PhotosPerCycle = 100;
    /// <summary>
    /// Caps one cycle at 40 pages of history, so a large backlog is spread over several cycles
    /// instead of holding one cycle open.
    /// </summary>
    private const int MaxHistoryPagesPerCycle = 40;     // the rest waits a cycle
    private const int MaxTemplatePagesPerCycle = 50;    // the rest waits a cycle

    private const string KeyCut = "padron.corte";
    private const string KeyFullDay = "padron.completoDia";
    private const string KeyTemplates = "huellas.cursor";
    private const string KeyHistory = "historial.cursor";
    private const string KeyDays = "dias.listos";

    // Gym identity and roles — read locally (lector_config) for one article, the headings, the
    // keyboard marking and the admin client's options.
    public const string KeyGymName = "gimnasio.nombre";
    public const string KeyBranchName = "gimnasio.sucursal";
    private const string KeyEnroller = "lector.enrolador";
    private const string KeyLightClient = "lector.clienteLigero";
    private const string KeyLogoVersion = "gimnasio.logoVersion";
    private const string LogoBaseName = "logo";

    private readonly LocalStore _store;
    private readonly IWebApi _api;
    private readonly WebSettings _settings;
    private readonly string _photosPath;
    private readonly IClock _clock;
    private readonly ILog _log;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    // Not null at first, so the first successful cycle logs its summary too.
    private string? _lastProblem = "";

    public WebSync(LocalStore store, IWebApi api, WebSettings settings, string photosPath,
        IClock clock, ILog log)
    {
        _store = store;
        _api = api;
        _settings = settings;
        _photosPath = photosPath;
        _clock = clock;
        _log = log;
    }

    /// <summary>When the last cycle reached the server; null until the first one does.</summary>
    public DateTime? LastSuccess { get; private set; }

    /// <summary>Why the last cycle failed, for whoever shows it; null once it succeeds.</summary>
    public string? LastProblem => _lastProblem;

    /// <summary>Whether this lector has served data at least once — decides what the start blocks.</summary>
    public bool HasData => _store.GetState(KeyCut) != null;

    /// <summary>Whether the gym registers fingerprints at the door unit (left at startup: needs a restart).</summary>
    public bool IsEnroller => _store.GetState(KeyEnroller) == "1";

    /// <summary>The bare-bones build for very old hardware — leaner status picture, same flag for the admin client.</summary>
    public bool IsLightClient => IsEnroller && _store.GetState(KeyLightClient) == "1";

    /// <summary>The admin client and the other network members: the shared database belongs to the
    /// article, so the shared-database blocks (gate, door forwarding, the readers unit,
    /// back-office photos) stay off and role mismatches are never reported.</summary>
    public bool EnrollerOnly { get; set; }

    /// <summary>
    /// RunCycle catches every exception itself, so one failed cycle never ends the loop. Only
    /// cancellation from Dispose does.
    /// </summary>
    public void Start() => _loop = Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            RunCycle();
            try { await Task.Delay(TimeSpan.FromSeconds(_settings.SyncSeconds), _stop.Token).ConfigureAwait(false); }
            catch (TaskCanceledException) { break; }
        }
    });

    /// <summary>One full cycle, run off the UI thread at the configured period.</summary>
    public void RunCycle()
    {
        try
        {
            // Visits go up first, before anything is downloaded. If the upload throws, the rest of
            // the cycle is skipped and the queue stays for the next try.
            UploadVisits();
            // Runs before the EnrollerOnly check, so the admin client still gets the gym name,
            // roles and logo.
            RefreshGym();
            if (EnrollerOnly)
            {
                // The admin client and the other network members keep the shared database
                // to themselves (single writer): only their visits go up.
                LastSuccess = _clock.Now;
                Report(null);
                return;
            }
            SyncMembers();
            SyncEmployees();
            SyncTemplates();
            SyncHistory();
            DownloadPhotos();
            LastSuccess = _clock.Now;
            Report(null);
        }
        catch (WebApiException ex)
        {
            // Network or server problem: the next cycle retries (buffer-less, by design).
            Report(ex.IsNetwork ? "Sin conexión con el servidor: " + ex.Message
                                : "El servidor rechazó la sincronización: " + ex.Message);
        }
        catch (Exception ex)
        {
            _log.Error("Sincronización con el servidor", ex);
            Report("Error en la sincronización: " + ex.Message);
        }
    }

    private void Report(string? problem)
    {
        // Comparing by string also makes null equal null, so a run of successful cycles logs the
        // "al día" summary only once.
        if (problem == _lastProblem) return;   // only the change is logged
        if (problem == null)
        {
            var (members, employees, templates, pending) = _store.Counts();
            _log.Info($"Sincronización con el servidor al día: {members:N0} socios, {employees:N0} empleados, "
                      + $"{templates:N0} huellas, {pending:N0} visitas por subir");
        }
        else _log.Warn(problem);
        _lastProblem = problem;
    }

    private void UploadVisits()
    {
        while (true)
        {
            // Handles 500 visits per call. The loop keeps going while whole batches are confirmed.
            var pending = _store.PendingVisits(VisitsPerUpload);
            if (pending.Count == 0) return;
            var json = _api.Call("visitas", new Dictionary<string, object?>
            {
                ["visitas"] = pending.Select(v => new Dictionary<string, object?>
                {
                    ["uid"] = v.Uid,
                    ["id"] = v.Id,
                    ["esEmpleado"] = v.IsEmployee,
                    ["fecha"] = v.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ["sesion"] = v.TookSession
                }).ToList()
            });
            // Only the visits the server confirmed (recibidas) leave the local queue.
            var received = json.GetProperty("recibidas").EnumerateArray()
                .Select(u => u.GetString() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Removal is by uid, case-insensitive. A uid the server did not list stays queued.
            _store.RemovePending(pending.Where(v => received.Contains(v.Uid)).Select(v => v.Uid));
            // If the server confirms fewer visits than it was sent, the loop stops for this cycle.
            // For example, with 498 of 500 confirmed, the 2 left over are retried on the next
            // cycle instead of being resent right away in a tight loop.
            if (received.Count < pending.Count)
            {
                _log.Warn($"El servidor recibió {received.Count} de {pending.Count} visitas; las demás se reintentan");
                break;   // try again next cycle rather than spin on a failing batch
            }
        }
    }

    // ----------------------------------------------------------------------------------- members

    private void SyncMembers()
    {
        var cursor = _store.GetState(KeyCut);
        var today = _clock.Now.Date;
        // A small bite every cycle is right almost always; the whole roster once a day, at
        // the configured night-time hour, keeps the local copy honest about anything the
        // incremental deltas missed.
        var needsFull = cursor == null
                        || (LocalStore.ParseDate(_store.GetState(KeyFullDay)) is { } done
                            && done < today && _clock.Now.Hour >= _settings.NightlyHour);
        if (needsFull)
        {
            FullMembers(today);
            return;
        }
        var json = _api.Call("padron", new Dictionary<string, object?> { ["desde"] = cursor });
        var members = json.GetProperty("socios").EnumerateArray().Select(ParseMember).ToList();
        // Unlike the full walk, the incremental path passes 0 as the stamp and never removes
        // anyone.
        if (members.Count > 0) _store.UpsertMembers(members, 0);
        // The next call continues from the cut the server returns here.
        _store.SetState(KeyCut, json.GetProperty("corte").GetString());
    }

    private void FullMembers(DateTime today)
    {
        // Keyset pages from the bottom: `siguiente` is the id the next page continues after, so
        // nobody in a stable date walk is visited twice or skipped.
        var wipeAt = _clock.Now.Ticks;
        string? cut = null;
        long after = 0;
        var count = 0;
        while (true)
        {
            var json = _api.Call("padron", new Dictionary<string, object?> { ["despuesDe"] = after });
            // Only the first page's cut is kept. The next incremental call then starts from when
            // the walk began, not from when it ended.
            if (cut == null) cut = json.GetProperty("corte").GetString();
            var page = json.GetProperty("socios").EnumerateArray().Select(ParseMember).ToList();
            _store.UpsertMembers(page, wipeAt);
            count += page.Count;
            after = json.GetProperty("siguiente").GetInt64();
            if (json.GetProperty("fin").GetBoolean()) break;
        }
        // The cut and the full-day mark are written only after every page has arrived. A walk that
        // fails partway leaves both unchanged, so the whole walk runs again.
        var removed = _store.RemoveMembersBefore(wipeAt);
        _store.SetState(KeyCut, cut);
        _store.SetState(KeyFullDay, LocalStore.FormatDate(today));
        _log.Info($"Padrón completo bajado del servidor: {count:N0} socios"
                  + (removed > 0 ? $" ({removed:N0} ya no existen y se quitaron)" : ""));
    }

    internal static LocalMember ParseMember(JsonElement s)
    {
        var id = s.GetProperty("id").GetInt64();
        var branch = Int(s, "idSucursal");
        var name = Text(s, "nombre") ?? "";
        var code = Text(s, "codigo") ?? "";
        var card = Text(s, "tarjeta") ?? "";
        var phone = Text(s, "telefono") ?? "";
        var status = Int(s, "status");
        var expires = LocalStore.ParseDate(Text(s, "vence"));
        var entry = Text(s, "horaEntrada");
        var exit = Text(s, "horaSalida");
        // A missing or non-numeric "sesiones" gives null, not 0, so "no session count" stays
        // distinct from "zero sessions left".
        var sessions = s.TryGetProperty("sesiones", out var se) && se.ValueKind == JsonValueKind.Number
            ? se.GetInt32() : (int?)null;
        var birth = LocalStore.ParseDate(Text(s, "nacimiento"));
        // Only a literal JSON true counts as consent. Strings, numbers and a missing field all
        // count as no consent.
        var consent = s.TryGetProperty("responsiva", out var co) && co.ValueKind == JsonValueKind.True;
        var photo = Text(s, "foto");
        return new LocalMember(id, branch, name, code, card, phone, status, expires, entry, exit,
                               sessions, birth, consent, photo);
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // Stored flags are 0/1; a missing one is "no" (an older server may not send it).
    private static string Flag(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True ? "1" : "0";

    /// <summary>
    /// A missing or non-numeric field reads as 0. A number that does not fit an int makes GetInt32
    /// throw, and that fails the whole cycle.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    // --------------------------------------------------------------------------- employees

    private void SyncEmployees()
    {
        var json = _api.Call("empleados", null);
        var employees = json.GetProperty("empleados").EnumerateArray().Select(e => new LocalEmployee(
            e.GetProperty("id").GetInt64(), Text(e, "nombre") ?? "", Text(e, "tarjeta") ?? "",
            Int(e, "status"), Text(e, "foto"))).ToList();
        // The server's list replaces the whole local set of employees on every cycle.
        _store.ReplaceEmployees(employees);
    }

    // ------------------------------------------------------------------------- fingerprints

    private void SyncTemplates()
    {
        // The cursor is read from the store on each page, so each page continues where the
        // previous one saved its place.
        for (var page = 0; page < MaxTemplatePagesPerCycle; page++)
        {
            var cursor = _store.GetState(KeyTemplates);
            var json = _api.Call("huellas", new Dictionary<string, object?> { ["cursor"] = cursor });
            var templates = new List<LocalTemplate>();
            foreach (var h in json.GetProperty("huellas").EnumerateArray())
            {
                var isEmployee = h.GetProperty("esEmpleado").GetBoolean();
                var id = h.GetProperty("id").GetInt64();
                var relative = Int(h, "idFamiliar");
                var priority = Int(h, "prioridad");
                var encoded = Text(h, "huella");
                // A fingerprint entry without "huella" is a deletion, keyed by person, relative
                // and priority.
                if (encoded == null)
                {
                    _store.RemoveTemplate(isEmployee, id, relative, priority);
                    continue;
                }
                templates.Add(new LocalTemplate(isEmployee, id, Int(h, "idSucursal"), relative, priority,
                                                Convert.FromBase64String(encoded)));
            }
            _store.UpsertTemplates(templates);
            // If the server sends no cursor, the current one is kept and the same page is asked
            // for again next time.
            _store.SetState(KeyTemplates, Text(json, "cursor") ?? cursor);
            if (json.GetProperty("completo").GetBoolean()) break;
        }
    }

    // ------------------------------------------------------------------------------ history

    private void SyncHistory()
    {
        // Read before the loop, because the first page already saves a cursor.
        var firstEver = _store.GetState(KeyHistory) == null;
        for (var page = 0; page < MaxHistoryPagesPerCycle; page++)
        {
            var cursor = _store.GetState(KeyHistory);
            var json = _api.Call("historial", new Dictionary<string, object?>
            {
                ["cursor"] = cursor == null ? null : long.Parse(cursor, CultureInfo.InvariantCulture)
            });
            // The engagement engine's previous-visit queries (saludo de aniversario) must see the
            // past, not just this lector's history.
            _store.AddServerVisits(json.GetProperty("visitas").EnumerateArray().Select(v => (
                v.GetProperty("idVisita").GetInt64(),
                v.GetProperty("esEmpleado").GetBoolean(),
                v.GetProperty("id").GetInt64(),
                LocalStore.ParseDateTime(v.GetProperty("fecha").GetString() ?? "")
            )).ToList());
            _store.SetState(KeyHistory, json.GetProperty("cursor").GetInt64().ToString(CultureInfo.InvariantCulture));
            if (json.GetProperty("fin").GetBoolean()) break;
        }
        // The per-member day counts are loaded once: after the first history sync, or whenever the
        // "días listos" mark is missing.
        if (firstEver || _store.GetState(KeyDays) == null)
            LoadPreviousVisitDays();
    }

    private void LoadPreviousVisitDays()
    {
        var json = _api.Call("dias", null);
        var local = _store.LocalVisitDaysBefore(_clock.Now.Date);
        var days = new Dictionary<long, int>();
        foreach (var e in json.GetProperty("dias").EnumerateArray())
        {
            var member = e.GetProperty("id").GetInt64();
            // The server's day count minus the days already recorded locally before today, so
            // those days are not counted twice. For example, 12 from the server and 3 local gives
            // 9. Results of zero or less are not stored.
            var previous = e.GetProperty("dias").GetInt32() - (local.TryGetValue(member, out var here) ? here : 0);
            if (previous > 0) days[member] = previous;
        }
        _store.SetPreviousVisitDays(days);
        _store.SetState(KeyDays, LocalStore.FormatDate(_clock.Now.Date));
        _log.Info($"Historial de visitas para los saludos: {days.Count:N0} socios con visitas anteriores");
    }

    // ------------------------------------------------------- gym identity and roles

    /// <summary>
    /// Refreshes the gym name, branch name and the lector's roles from the server's
    /// <c>gimnasio</c> action and fetches the logo when its version changes (null clears
    /// it). Every article is shown with the gym's name, so this rides on every cycle.
    /// </summary>
    public void RefreshGym()
    {
        // Called on every cycle, including for the admin client.
        var json = _api.Call("gimnasio", new Dictionary<string, object?>
        {
            // The version this lector already has saved: the logo travels only when it
            // changes, so the common cycle moves no image bytes.
            ["logoVersion"] = _store.GetState(KeyLogoVersion)
        });
        _store.SetState(KeyGymName, Text(json, "gimnasio"));
        _store.SetState(KeyBranchName, Text(json, "sucursal"));
        // Missing flags are saved as "0". IsEnroller is read at startup, so a change to it only
        // takes effect after a restart.
        _store.SetState(KeyEnroller, Flag(json, "enrolador"));
        _store.SetState(KeyLightClient, Flag(json, "clienteLigero"));

        // The version decides the logo: null (none set) removes the saved one; a non-empty
        // "logo" with a known version is saved with its own extension; the stored version
        // follows either way.
        var version = Text(json, "logoVersion");
        var logo = Text(json, "logo");
        var directory = Path.GetDirectoryName(_store.Path) ?? "";
        // A null version clears the logo. A version whose logo is missing or can't be decoded
        // keeps the current file but still records the new version.
        if (version == null)
            DeleteLogos(directory);   // version null means none set (not "unchanged")
        else if (logo != null && TryDecodeImage(logo, out var extension, out var bytes))
        {
            // Old logos of every extension are deleted first, so LogoFile never finds two of them.
            DeleteLogos(directory);
            var target = Path.Combine(directory, LogoBaseName + extension);
            File.WriteAllBytes(target, bytes);
            _log.Info("Logo del gimnasio actualizado desde la web");
        }
        _store.SetState(KeyLogoVersion, version);
    }

    /// <summary>The saved gym logo inside the data folder (logo.png/.jpg/.gif/.bmp), if any.</summary>
    public static string? LogoFile(string dataDirectory) =>
        Directory.Exists(dataDirectory)
            ? Directory.GetFiles(dataDirectory, LogoBaseName + ".*")
                       .FirstOrDefault(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            : null;

    private static void DeleteLogos(string directory)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var old in Directory.GetFiles(directory, LogoBaseName + ".*"))
            File.Delete(old);
    }

    /// <summary>
    /// A <c>data:image/…;base64,…</c> line into an extension and raw bytes (false for
    /// anything that is not a supported image).
    /// </summary>
    internal static bool TryDecodeImage(string dataUrl, out string extension, out byte[] bytes)
    {
        extension = "";
        bytes = [];
        var comma = dataUrl.IndexOf(',');
        var semicolon = dataUrl.IndexOf(';');
        // "data:image/" is 11 characters, so the subtype starts at index 11. If the semicolon is
        // right at index 11, the subtype is empty, which leads to the false return below.
        if (!dataUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || comma < 0 || semicolon < 11) return false;
        var subtype = dataUrl.Substring(11, semicolon - 11).ToLowerInvariant();
        extension = subtype switch
        {
            "jpeg" or "jpg" => ".jpg",
            "png" => ".png",
            "gif" => ".gif",
            "bmp" => ".bmp",
            _ => ""
        };
        if (extension.Length == 0) return false;
        // Base64 that decodes to zero bytes is rejected like damaged data.
        try { bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]); return bytes.Length > 0; }
        catch (FormatException) { return false; }   // a damaged image is left as it was
    }

    // ------------------------------------------------------------------------------ photos

    private void DownloadPhotos()
    {
        if (_photosPath.Length == 0) return;   // no photo folder configured
        foreach (var (isEmployee, id, code, path) in _store.PhotosToDownload(PhotosPerCycle))
        {
            // The file name is derived from the code; strip everything that is not part of it.
            var safe = new string(code.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
            var bytes = _api.Download(path);
            if (bytes != null && safe.Length > 0)
            {
                Directory.CreateDirectory(_photosPath);
                var target = Path.Combine(_photosPath, safe + ".jpg");
                // The photo is written to a .tmp file and then moved into place, so a reader never
                // sees a half-written .jpg.
                var tmp = target + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
            }
            // The photo is marked as downloaded even when the download returned nothing or the
            // code was empty, so a bad photo is never fetched again on every cycle.
            _store.MarkPhotoDownloaded(isEmployee, id);   // marked even when empty: no retry spiral
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits up to 5 seconds for the running cycle. A cycle still running after that is not
        // waited for.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        _stop.Dispose();
    }
}
