using System.Text.Json;

namespace BridaRia.Core.Web;

/// <summary>
/// Petición de registro de huella hecha desde la web.
/// </summary>
public sealed record EnrollmentRequest(long Id, Domain.Member Member);

/// <summary>
/// Consulta periódica de si hay solicitudes de registro de huella pendientes y las entrega para
/// que el equipo que se haga pasar por registrador las atienda.
/// </summary>
public sealed class EnrollmentRequestWatcher : IDisposable
{
    /// <summary>Cada cuánto se pregunta.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    private readonly IWebApi _api;
    private readonly Func<bool> _isEnroller;
    private readonly Core.Logging.ILog _log;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private int _busy;       // 0 libre, 1 hay un alta en curso
    private string? _lastProblem;

    /// <param name="isEnroller">
    /// Evalúa en cada ciclo si este equipo debe registrar. Es delegado y no booleano porque el
    /// estado puede cambiar mientras el equipo sigue encendido.
    /// </param>
    public EnrollmentRequestWatcher(IWebApi api, Func<bool> isEnroller, Core.Logging.ILog log)
    {
        _api = api;
        _isEnroller = isEnroller;
        _log = log;
    }

    /// <summary>Se dispara desde el hilo del watcher, no desde el de interfaz.</summary>
    public event Action<EnrollmentRequest>? Requested;

    /// <summary>Si ya se está entregando otra solicitud; mientras tanto no se consulta.</summary>
    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    /// <summary>Marca el equipo como ocupado para que no se le entregue una solicitud nueva.</summary>
    public void Hold() => Interlocked.Exchange(ref _busy, 1);

    /// <summary>
    /// El formulario llama a esto al cerrarse, pase lo que pase durante la captura.
    /// </summary>
    public void Release() => Interlocked.Exchange(ref _busy, 0);

    public void Start()
    {
        _loop = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                // While busy, the enroller check is skipped too. The check runs again on every
                // cycle, so a change takes effect within one interval.
                if (!IsBusy && _isEnroller()) Poll();
                // The delay takes the stop token so Dispose wakes the loop at once instead of
                // after up to two seconds.
                try { await Task.Delay(Interval, _stop.Token).ConfigureAwait(false); }
                catch (TaskCanceledException) { break; }
            }
        });
    }

    /// <summary>Una consulta; el bucle la llama cada <see cref="Interval"/> y las pruebas llaman a ésta.</summary>
    public void Poll()
    {
        try
        {
            var data = _api.Call("solicitud");
            // Any successful call clears the remembered problem, so the same failure is logged
            // again after a recovery.
            Report(null);
            // A missing or non-object "solicitud" means nothing is pending, and the busy flag
            // stays as it was.
            if (!data.TryGetProperty("solicitud", out var s) || s.ValueKind != JsonValueKind.Object) return;

            var request = Parse(s);
            // Set before raising the event so the next cycle does not fetch a second request. It
            // stays set until Release is called.
            Interlocked.Exchange(ref _busy, 1);
            _log.Info($"Registro de huella pedido desde la web: {request.Member.Code} {request.Member.Name} (solicitud {request.Id})");
            Requested?.Invoke(request);
        }
        catch (WebApiException ex) { Report("Solicitudes de huella: " + ex.Message); }
        catch (Exception ex)       { _log.Error("Solicitudes de huella", ex); }
    }

    internal static EnrollmentRequest Parse(JsonElement s)
    {
        // Only a JSON true counts. An absent value, false, or the string "true" all mean a member.
        var isEmployee = s.TryGetProperty("esEmpleado", out var empEl) && empEl.ValueKind == JsonValueKind.True;

        // Only the exact yyyy-MM-dd form is read. Anything else leaves no date, and the member
        // gets NoExpiration. Employees ignore this value.
        DateTime? expires = s.TryGetProperty("vence", out var v) && v.ValueKind == JsonValueKind.String
                            && DateTime.TryParseExact(v.GetString(), "yyyy-MM-dd",
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out var d) ? d : null;

        // "id" and "idSolicitud" are required. If either is missing or not a number this throws,
        // Poll logs it as an error, and the busy flag is not set.
        var member = new Domain.Member(
            IdSocio: s.GetProperty("id").GetInt64(),
            IdSucursal: 0, IdFamiliar: 0,
            IsEmployee: isEmployee,
            Name: s.TryGetProperty("nombre", out var n) ? n.GetString() ?? "" : "",
            Code: s.TryGetProperty("codigo", out var c) ? c.GetString() ?? "" : "",
            ExpirationDate: isEmployee ? LocalAccessRepository.EmployeeExpiration : expires ?? Domain.Member.NoExpiration);

        return new EnrollmentRequest(s.GetProperty("idSolicitud").GetInt64(), member);
    }

    /// <summary>
    /// Avisa a la web del avance del registro. Devuelve si la web pidió detenerlo.
    /// </summary>
    public bool ReportProgress(long requestId, string state, int samples, string message)
    {
        try
        {
            var data = _api.Call("avance", new Dictionary<string, object?>
            {
                ["idSolicitud"] = requestId,
                ["estado"] = state,
                ["avance"] = samples,
                ["mensaje"] = message.Length > 250 ? message[..250] : message,
            });
            // Only a JSON true stops the enrolment. A failed call returns false, so capture
            // carries on.
            return data.TryGetProperty("detener", out var d) && d.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is WebApiException or InvalidOperationException)
        {
            _log.Warn($"No se pudo avisar a la web el avance de la solicitud {requestId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Sólo se escribe al cambiar el estado, no en cada vuelta del bucle.</summary>
    private void Report(string? problem)
    {
        // Repeated identical problems are logged once. Passing null just forgets the last one.
        if (problem == _lastProblem) return;
        if (problem != null) _log.Warn(problem);
        _lastProblem = problem;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most three seconds for the loop to finish.
        try { _loop?.Wait(TimeSpan.FromSeconds(3)); }
        catch (AggregateException) { /* cancelado */ }
        _stop.Dispose();
    }
}
