using BridaRia.Core.Data;
using BridaRia.Core.Domain;

namespace BridaRia.Core.Web;

/// <summary>
/// Templates y búsqueda desde la copia local, sin base de datos. El guardado de una huella nueva
/// va al servidor por la API y se añade también a la copia local.
/// </summary>
public sealed class LocalFingerprintRepository : IFingerprintRepository
{
    private const int LocalSearchLimit = 200;

    private readonly LocalStore _store;
    private readonly IWebApi _api;
    private readonly Core.Services.IClock _clock;
    private readonly Core.Logging.ILog _log;

    public LocalFingerprintRepository(LocalStore store, IWebApi api, Core.Services.IClock clock, Core.Logging.ILog log)
    {
        _store = store; _api = api; _clock = clock; _log = log;
    }

    public void EnsureSchema() => _store.EnsureSchema();
    public void SyncFromMembers() { }

    /// <summary>
    /// orderByHour is not used. Rows with an employee map to an employee, and all others map to a
    /// member.
    /// </summary>
    public IReadOnlyList<FingerprintTemplateRecord> LoadTemplates(int days, bool orderByHour) =>
        _store.LoadTemplates(days, _clock.Now.Date)
              .Select(row => new FingerprintTemplateRecord(
                  row.Employee is not null ? LocalAccessRepository.ToMember(row.Employee) : LocalAccessRepository.ToMember(row.Member),
                  row.Template.Data))
              .ToList();

    /// <summary>No escribe nada en la copia local.</summary>
    public void TouchTemplate(Member member) { }

    public void SaveTemplate(Member member, byte[] template)
    {
        // If the server call throws, the local copy is not updated.
        _api.Call("registrar", new Dictionary<string, object?>
        {
            ["id"] = member.IdSocio,
            ["esEmpleado"] = member.IsEmployee,
            // Base64 estándar.
            ["huella"] = Convert.ToBase64String(template),
        });

        // Se añade a la copia local para identificarlo sin esperar la siguiente sincronización.
        _store.UpsertTemplates(new[] { new LocalTemplate(member.IsEmployee, member.IdSocio, member.IsEmployee ? 0 : member.IdSucursal, 0, WebSync.DefaultPriority, template) });
        _log.Info($"Huella registrada en el servidor: {(member.IsEmployee ? "empleado" : "socio")} {member.IdSocio} {member.Name}");
    }

    /// <remarks>
    /// Búsqueda por texto/código para registrar huella: primero el servidor; si no hay red se
    /// busca en la copia local.
    /// </remarks>
    public IReadOnlyList<Member> SearchMembers(string text, bool employees)
    {
        // Text shorter than two characters after trimming goes straight to the local copy.
        if (text.Trim().Length >= 2)
        {
            try
            {
                var data = _api.Call("buscar", new Dictionary<string, object?> { ["texto"] = text.Trim(), ["empleados"] = employees });
                // A missing "personas" throws and is not caught. Only network failures fall back
                // to the local search.
                return data.GetProperty("personas").EnumerateArray().Select(FromSearch).ToList();
            }
            catch (WebApiException ex) when (ex.IsNetwork)
            {
                _log.Warn("Búsqueda para registrar huella sin conexión; se busca en la copia local: " + ex.Message);
            }
        }

        // The local search gets the untrimmed text. Members are capped at 200, employees are not.
        return employees
            ? _store.SearchEmployees(text).Select(LocalAccessRepository.ToMember).ToList()
            : _store.SearchMembers(text, LocalSearchLimit).Select(LocalAccessRepository.ToMember).ToList();
    }

    private static Member FromSearch(System.Text.Json.JsonElement p)
    {
        // Here "esEmpleado", "nombre" and "codigo" are required. Parse in the watcher treats the
        // last two as optional.
        var isEmployee = p.GetProperty("esEmpleado").GetBoolean();
        DateTime? expires = p.TryGetProperty("vence", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                            && DateTime.TryParseExact(v.GetString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        return new Member(
            IdSocio: p.GetProperty("id").GetInt64(),
            IdSucursal: 0, IdFamiliar: 0,
            IsEmployee: isEmployee,
            Name: p.GetProperty("nombre").GetString() ?? "",
            Code: p.GetProperty("codigo").GetString() ?? "",
            ExpirationDate: isEmployee ? LocalAccessRepository.EmployeeExpiration : expires ?? Member.NoExpiration);
    }
}
