using BridaRia.Core.Data;
using BridaRia.Core.Domain;
using BridaRia.Core.Services;

namespace BridaRia.Core.Web;

/// <summary>
/// Acceso al control sin base de datos: lee del sqlite local y escribe en la cola de envío.
///
///   · identificación, búsqueda y templates   → sqlite local
///   · escritura de una entrada o un rechazo  → sqlite local
///   · cuotas, recargos, cortesías, saldos    → se contesta «el permitido»
///   · alertas y accesos del reloj            → sin equivalente
///
/// Los contadores (entradas de hoy) dan la cuenta real de la copia local.
/// </summary>
public sealed class LocalAccessRepository : IAccessRepository
{
    /// <summary>Expiración que se da a los empleados; el empleado no caduca.</summary>
    public static readonly DateTime EmployeeExpiration = new(2100, 1, 1);

    private readonly LocalStore _store;
    private readonly IClock _clock;
    private readonly string _readerName;
    // Sesiones consumidas en este capturador, para marcarlas en la entrada que se guarda.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, bool> _sessionTaken = new();

    public LocalAccessRepository(LocalStore store, IClock clock, string readerName)
    {
        _store = store;
        _clock = clock;
        _readerName = readerName;
    }

    public static Member ToMember(LocalMember m) => new(
        IdSocio: m.Id, IdSucursal: m.IdSucursal, IdFamiliar: 0, IsEmployee: false, Name: m.Name, Code: m.Code,
        ExpirationDate: m.Expires ?? Member.NoExpiration);

    public static Member ToMember(LocalEmployee e) => new(
        IdSocio: e.Id, IdSucursal: 0, IdFamiliar: 0, IsEmployee: true, Name: e.Name,
        Code: "USU" + e.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ExpirationDate: EmployeeExpiration);

    /// <summary>
    /// Employees get null without a store lookup.
    /// </summary>
    private LocalMember? Socio(Member m) => m.IsEmployee ? null : _store.FindMember(m.IdSocio);

    // ----- reglas de negocio (lado servidor) -- lo conocido, no bloquea

    public bool HasReaderQuota(Member member, int readerId) => true;
    /// <summary>
    /// Null when there is no recorded visit.
    /// </summary>
    public double? SecondsSinceLastVisit(Member m) => SecondsSince(_store.LastVisit(false, m.IdSocio));
    public double? SecondsSinceLastAttendance(long userId) => SecondsSince(_store.LastVisit(true, userId));
    public int AttendancesToday(long userId) => _store.VisitsOn(true, userId, _clock.Now.Date);

    private double? SecondsSince(DateTime? last) => last is { } l ? (_clock.Now - l).TotalSeconds : null;
    public decimal SumDebt(Member m) => 0m;
    public int? TakeSession(Member m, int branchId)
    {
        // Employees never take a session.
        if (m.IsEmployee) return null;
        var taken = _store.TakeSession(m.IdSocio);
        // Marks the member so their next saved visit is flagged as coming from a session.
        if (taken != null) _sessionTaken[m.IdSocio] = true;
        return taken;
    }
    public int? TakeWebSession(Member m, int branchId) => null;
    public bool HasSessionPlans(Member m) => Socio(m)?.Sessions is not null;
    public MembershipExtension? GetExpiredMembershipExtension(Member m) => null;
    public TimeWindow? GetWeekdayQuotaHours(Member m, int mysqlWeekday) => null;
    public TimeWindow? GetQuotaHours(Member m)
    {
        var s = Socio(m);
        // A window is returned only when both entry and exit times are non-empty.
        return s?.EntryTime is { Length: > 0 } a && s.ExitTime is { Length: > 0 } b ? new TimeWindow(a, b) : null;
    }
    public bool HasDisciplines(Member m) => false;
    public IReadOnlyList<TimeWindow> GetDisciplineSlots(Member m, int weekday) => Array.Empty<TimeWindow>();
    public bool HasDailyMembership(Member m) => false;

    public bool EnteredTodayByFingerprint(Member m) => _store.VisitsOn(m.IsEmployee, m.IdSocio, _clock.Now.Date) > 0;
    public int GetDailyAccessLimit(Member m, int branchId) => 0;
    public int VisitsToday(Member m) => _store.VisitsOn(m.IsEmployee, m.IdSocio, _clock.Now.Date);
    public int ActiveDaysInLast(Member m, int days)
    {
        var today = _clock.Now.Date;
        var since = today.AddDays(-days);
        // Today is excluded. With days = 7 on the 10th, the 3rd through the 9th are counted.
        return _store.VisitDays(m.IsEmployee, m.IdSocio).Count(d => d >= since && d < today);
    }

    public IReadOnlyList<DateTime> GetVisitDays(Member m)
    {
        // Los días de visita anteriores a la copia local se añaden, uno por día, antes del primer
        // día conocido (o de hoy si no hay ninguno).
        var days = _store.VisitDays(m.IsEmployee, m.IdSocio);
        var extra = m.IsEmployee ? 0 : _store.PreviousVisitDays(m.IdSocio);
        if (extra <= 0) return days;

        // All added days fall before the earliest known day, so none overlap. Example: extra 3
        // with the earliest known day on the 5th adds the 4th, 3rd and 2nd.
        var anchor = days.Count > 0 ? days.Min() : _clock.Now.Date;
        var all = new List<DateTime>(days);
        for (var i = 1; i <= extra; i++) all.Add(anchor.AddDays(-i));
        return all;
    }

    /// <summary>
    /// Birth dates in 1900 or earlier count as unknown.
    /// </summary>
    public DateTime? GetBirthDate(Member m) => Socio(m)?.BirthDate is { Year: > 1900 } d ? d : null;
    /// <summary>
    /// Null for employees. A member missing from the store counts as not signed.
    /// </summary>
    public bool? HasSignedWaiver(Member m) => m.IsEmployee ? null : Socio(m)?.SignedWaiver ?? false;

    // ----- escritura

    public void InsertVisit(Member m, bool isExit, int readerId) => AddVisit(m);
    public void InsertAttendance(Member m, bool isExit, int readerId) => AddVisit(m);

    private void AddVisit(Member m)
    {
        // TryRemove consumes the mark, so only one visit per taken session is flagged.
        var fromSession = !m.IsEmployee && _sessionTaken.TryRemove(m.IdSocio, out _);
        _store.AddLocalVisit(new PendingVisit(Guid.NewGuid().ToString(), m.IsEmployee, m.IdSocio, _clock.Now, fromSession));
    }

    public void InsertRejection(Member m, int branchId, string reason)
    {
        // Se guarda en la copia local y se suelta la sesión que se hubiera tomado.
        _sessionTaken.TryRemove(m.IdSocio, out _);
        _store.AddRejection(m.IsEmployee, m.IdSocio, _clock.Now, reason);
    }

    public void InsertAlert(int branchId, string text) { }

    // ----- contacto

    public string? GetMemberPhone(long idSocio, int idSucursal)
        => _store.FindMember(idSocio) is { Phone: { Length: > 0 } phone } ? phone : null;

    /// <summary>
    /// The same name is returned for every readerId.
    /// </summary>
    public string? GetReaderName(int readerId) => _readerName;

    /// <summary>
    /// Null only when both names are empty. A missing one becomes "". The tuple order is branch
    /// first, then gym.
    /// </summary>
    public (string Branch, string GymName)? GetBranch(int branchId) =>
        _store.GetState("gimnasio.nombre") is var g && _store.GetState("gimnasio.sucursal") is var s && (g?.Length > 0 || s?.Length > 0)
            ? (s ?? "", g ?? "")
            : null;

    // ----- tarjetas de acceso del reloj

    /// <remarks>
    /// Busca por tarjeta si se pide y, si no se encuentra, por código de barras.
    /// </remarks>
    public Member? FindInterfaceZk(string code, bool matchRfid) => (matchRfid ? FindByRfid(code) : null) ?? FindSocioByBarcode(code);

    public Member? FindUserById(long userId)
    {
        var e = _store.FindEmployee(userId);
        // Withdrawn employees are treated as not found.
        return e is null || e.Status == LocalStatus.Withdrawn ? null : ToMember(e);
    }

    public Member? FindByRfid(string rfid)
    {
        // Members are checked first, so an employee with the same card is not reached.
        if (_store.FindMemberByCard(rfid) is { } m) return ToMember(m);
        return _store.FindEmployeeByCard(rfid) is { } e ? ToMember(e) : null;
    }

    /// <summary>
    /// Withdrawn members are filtered here. The barcode, card and suffix lookups do not check
    /// status.
    /// </summary>
    public Member? FindSocioById(long idSocio, int branchId)
        => _store.FindMember(idSocio) is { Status: not LocalStatus.Withdrawn } m ? ToMember(m) : null;

    public Member? FindSocioByBarcode(string barcode)
        => _store.FindMemberByCode(barcode) is { } m ? ToMember(m) : null;

    public Member? FindInterfaceZkByRfidSuffix(string suffix)
        => _store.FindMemberByCardSuffix(suffix) is { } m ? ToMember(m) : null;

    public IReadOnlyList<ZkAccess> PollZkAccesses() => Array.Empty<ZkAccess>();
    public void DeleteZkAccess(long idAccesoZk) { }
    public void PurgeOldZkAccesses() { }
}
