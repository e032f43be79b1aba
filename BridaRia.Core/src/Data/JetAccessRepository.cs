/*
 * Reads and writes gym-access data for members, family members and staff users through DbSession.
 * Two sessions are held: _db serves membership, session-plan, schedule, debt and lookup queries,
 * while _fingerprintDb receives visit inserts and the polling, deletion and purging of
 * tblAccesosZK rows; the two may be one object. Lookups return Member values built by
 * MemberMapper.FromRecord, which is told which column carries the branch id. Whether
 * tblInterfaceZK has locker columns is detected lazily per session and changes the SELECT lists.
 * Almost every date test uses the database clock (Now() or GETDATE()) rather than the client
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BridaRia.Core.Domain;

namespace BridaRia.Core.Data;

/// <summary>
/// Months and days read from MesesProrroga and DiasProrroga of the member's monthly-membership
/// quota with the latest FechaFin.
/// </summary>
public sealed record MembershipExtension(int Months, int Days);

public sealed class JetAccessRepository : IAccessRepository
{
    private readonly DbSession _db;
    private readonly DbSession _fingerprintDb;
    /// <summary>
    /// Computed on first .Value. PublicationOnly lets concurrent first readers each run the column
    /// check while one result is kept, and a throwing check is not cached, so a later read retries
    /// it.
    /// </summary>
    private readonly Lazy<bool> _mainZkHasLockerColumns;
    private readonly Lazy<bool> _fingerprintZkHasLockerColumns;

    public JetAccessRepository(DbSession db, DbSession fingerprintDb)
    {
        _db = db;
        _fingerprintDb = fingerprintDb;

        _mainZkHasLockerColumns = new Lazy<bool>(() => HasInterfaceZkLockerColumns(db), System.Threading.LazyThreadSafetyMode.PublicationOnly);
        // When both sessions are the same object the Lazy is shared, so the column check runs only
        // once.
        _fingerprintZkHasLockerColumns = ReferenceEquals(db, fingerprintDb)
            ? _mainZkHasLockerColumns
            : new Lazy<bool>(() => HasInterfaceZkLockerColumns(fingerprintDb), System.Threading.LazyThreadSafetyMode.PublicationOnly);
    }

    /// <summary>
    /// {0}..{2} are the member, member branch and family ids. DateValue drops the time and DISTINCT
    /// leaves one row per calendar day; the upper bound is one day past now, so every visit of
    /// today is included.
    /// </summary>
    public const string VisitDaysSql =
        "SELECT DISTINCT DateValue(FechaVisita) AS Dia FROM tblVisitas "
        + "WHERE IdSocio = {0} AND IdSucursalSocio = {1} AND IdFamiliar = {2} AND FechaVisita >= #01/01/2000# AND FechaVisita < DateAdd('d', 1, Now())";

    private const string InterfaceZkBaseColumns =
        "IdSocio, Socio, CodigoSocio, IdFamiliar, EsEmpleado, FechaVencimiento, IdSucursalSocio AS IdSucursal, SinHuella";

    /// <summary>
    /// Both columns must exist; if either is missing the base column list is used.
    /// </summary>
    private static bool HasInterfaceZkLockerColumns(DbSession session)
        => session.ColumnExists("tblInterfaceZK", "TieneLocker") && session.ColumnExists("tblInterfaceZK", "FechaVencimientoLocker");

    /// <summary>
    /// True when an active movement detail for the member has a quota linked to readerId in
    /// tblLectoresCuotas and its FechaInicio..FechaFin range, inclusive at both ends, contains now.
    /// </summary>
    public bool HasReaderQuota(Member m, int readerId) => _db.Exists(
        "SELECT B.IdMovimiento FROM (tblDetalleMovimientos AS A "
        + "INNER JOIN tblMovimientos AS B ON A.IdMovimiento = B.IdMovimiento) "
        + "INNER JOIN tblLectoresCuotas C ON A.IdCuota = C.IdCuota "
        + "WHERE B.Status = 0 AND A.IdSocio = {0} AND A.IdSucursalSocio = {1} "
        + "AND FechaInicio <= Now() AND FechaFin >= Now() AND C.IdLector = {2}", m.IdSocio, m.IdSucursal, readerId);

    /// <summary>
    /// MAX over no visits yields NULL, so a member with no visits gets null. The IdFamiliar filter
    /// keeps each family member's visits separate from the holder's.
    /// </summary>
    public double? SecondsSinceLastVisit(Member m) => _db.Scalar<double?>(
        "SELECT DATEDIFF('s', MAX(FechaVisita), Now()) AS Segundos FROM tblVisitas WHERE IdSocio = {0} AND IdSucursalSocio = {1} AND IdFamiliar = {2}", m.IdSocio, m.IdSucursal, m.IdFamiliar);

    public double? SecondsSinceLastAttendance(long userId) => _db.Scalar<double?>(
        "SELECT DATEDIFF('s', MAX(FechaAsistencia), Now()) AS Segundos FROM tblAsistencias WHERE IdUsuario = {0}", userId);

    /// <summary>
    /// Matching day, month and year separately confines the count to today's calendar date.
    /// </summary>
    public int AttendancesToday(long userId) => _db.Scalar<int>(
        "SELECT COUNT(IdUsuario) AS SumAsistencias FROM tblAsistencias WHERE IdUsuario = {0} AND DAY(FechaAsistencia) = DAY(Now()) AND MONTH(FechaAsistencia) = MONTH(Now()) AND YEAR(FechaAsistencia) = YEAR(Now())", userId);

    /// <summary>
    /// Sums Precio-Abono over active details that carry a quota (IdCuota &gt; 0). SUM over no rows
    /// is NULL, which becomes 0.
    /// </summary>
    public decimal SumDebt(Member m) => _db.Scalar<decimal?>(
        "SELECT SUM(Precio-Abono) AS SumAdeudo FROM tblDetalleMovimientos A INNER JOIN tblMovimientos B ON A.IdMovimiento = B.IdMovimiento AND A.IdSucursal = B.IdSucursal "
        + "WHERE IdCuota > 0 AND Status = 0 AND A.IdSocio = {0} AND A.IdSucursalSocio = {1}", m.IdSocio, m.IdSucursal) ?? 0m;

    /// <summary>
    /// Consumes one session from the member's active session plans (TipoVigencia = 4). MIN picks
    /// the lowest-id detail that still has sessions and SUM totals the sessions left over all of
    /// them. For example, details 7 with 2 left and 9 with 5 left give MinId 7 and Sum 7; detail 7
    /// drops to 1, a log row with Sesion 2 is written, and 6 is returned.
    /// </summary>
    public int? TakeSession(Member m, int branchId)
    {
        var row = _db.QueryFirst(
            "SELECT MIN(IdDetalleMovimiento) AS MinId, SUM(Vigencia) AS SumVigencia FROM tblDetalleMovimientos A "
            + "INNER JOIN tblMovimientos B ON A.IdMovimiento = B.IdMovimiento "
            + "WHERE TipoVigencia = 4 AND Vigencia > 0 AND Status = 0 AND A.IdSocio = {0} AND A.IdSucursalSocio = {1}",
            r => new { MinId = r.GetLong("MinId"), Sum = r.GetInt("SumVigencia") }, m.IdSocio, m.IdSucursal);
        // A null row or a non-positive id means no session remains, and null is returned with
        // nothing written.
        if (row == null || row.MinId <= 0) return null;

        // Read before the UPDATE so the log row records the session number being consumed, not the
        // one left after it.
        var sessionsBefore = _db.Scalar<int>(
            "SELECT Vigencia FROM tblDetalleMovimientos WHERE IdDetalleMovimiento = {0}", row.MinId);
        _db.Execute("UPDATE tblDetalleMovimientos SET Vigencia = Vigencia-1, Modificado = 1 WHERE IdDetalleMovimiento = {0}", row.MinId);
        _db.Execute(
            "INSERT INTO tblVisitasSesiones(IdMovimientoWeb, IdDetalleMovimiento, IdSucursal, Sesion, IdSocio, IdSucursalSocio, FechaVisita, Modificado) "
            + "VALUES(0, {0}, {1}, {2}, {3}, {4}, Now(), 1)",
            row.MinId, branchId, sessionsBefore, m.IdSocio, m.IdSucursal);
        return row.Sum - 1;
    }

    /// <summary>
    /// Same steps as TakeSession over tblMovimientosWeb.Sesiones; the log row carries the web
    /// movement id and 0 as IdDetalleMovimiento.
    /// </summary>
    public int? TakeWebSession(Member m, int branchId)
    {
        var row = _db.QueryFirst(
            "SELECT MIN(IdMovimientoWeb) AS MinId, SUM(Sesiones) AS SumSesiones FROM tblMovimientosWeb WHERE Sesiones > 0 AND Status = 0 AND IdSocio = {0} AND IdSucursalSocio = {1}",
            r => new { MinId = r.GetLong("MinId"), Sum = r.GetInt("SumSesiones") }, m.IdSocio, m.IdSucursal);
        if (row == null || row.MinId <= 0) return null;

        var sessionsBefore = _db.Scalar<int>(
            "SELECT Sesiones FROM tblMovimientosWeb WHERE IdMovimientoWeb = {0}", row.MinId);
        _db.Execute("UPDATE tblMovimientosWeb SET Sesiones = Sesiones-1, Modificado = 1 WHERE IdMovimientoWeb = {0}", row.MinId);
        _db.Execute(
            "INSERT INTO tblVisitasSesiones(IdMovimientoWeb, IdDetalleMovimiento, IdSucursal, Sesion, IdSocio, IdSucursalSocio, FechaVisita, Modificado) "
            + "VALUES({0}, 0, {1}, {2}, {3}, {4}, Now(), 1)",
            row.MinId, branchId, sessionsBefore, m.IdSocio, m.IdSucursal);
        return row.Sum - 1;
    }

    /// <summary>
    /// The detail query does not require Vigencia &gt; 0, so an active session plan with no
    /// sessions left still counts; the web query requires Sesiones &gt; 0. A null id compares false
    /// against 0.
    /// </summary>
    public bool HasSessionPlans(Member m)
    {
        var sessionDetailId = _db.Scalar<long?>(
            "SELECT IdDetalleMovimiento FROM tblDetalleMovimientos A INNER JOIN tblMovimientos B ON A.IdMovimiento = B.IdMovimiento "
            + "WHERE TipoVigencia = 4 AND Status = 0 AND A.IdSocio = {0} AND A.IdSucursalSocio = {1}", m.IdSocio, m.IdSucursal);
        if (sessionDetailId > 0) return true;

        var webMovementId = _db.Scalar<long?>(
            "SELECT IdMovimientoWeb FROM tblMovimientosWeb WHERE Sesiones > 0 AND Status = 0 AND IdSocio = {0} AND IdSucursalSocio = {1}", m.IdSocio, m.IdSucursal);
        return webMovementId > 0;
    }

    public MembershipExtension GetExpiredMembershipExtension(Member m) => _db.QueryFirst(
        "SELECT TOP 1 MesesProrroga, DiasProrroga FROM (tblDetalleMovimientos AS A INNER JOIN tblMovimientos AS B ON A.IdMovimiento = B.IdMovimiento) INNER JOIN tblCuotas C ON A.IdCuota = C.IdCuota "
        + "WHERE MembresiaMes = 1 AND B.Status = 0 AND A.IdSocio = {0} AND A.IdSucursalSocio = {1} ORDER BY FechaFin DESC",
        r => new MembershipExtension(r.GetInt("MesesProrroga"), r.GetInt("DiasProrroga")), m.IdSocio, m.IdSucursal);

    /// <summary>
    /// Returns the first active quota window for the given DiaSemana value, with inclusive date
    /// bounds, read through vlDetalleMovimientos.
    /// </summary>
    public TimeWindow? GetWeekdayQuotaHours(Member m, int mysqlWeekday) => _db.QueryFirst(
        "SELECT C.HoraEntrada, C.HoraSalida FROM (vlDetalleMovimientos AS A INNER JOIN tblCuotas AS B ON A.IdCuota = B.IdCuota) INNER JOIN tblCuotasDiasSemana C ON B.IdCuota = C.IdCuota "
        + "WHERE FechaInicio <= Now() AND FechaFin >= Now() AND A.Status = 0 AND A.IdSocio = {0} AND A.IdSucursalSocio = {1} AND C.DiaSemana = {2}",
        r => new TimeWindow(r.GetText("HoraEntrada"), r.GetText("HoraSalida")), m.IdSocio, m.IdSucursal, mysqlWeekday);

    /// <summary>
    /// Skips quotas listed in tblCuotasDiasSemana, so plans with per-weekday hours are answered
    /// only by GetWeekdayQuotaHours. The date bounds here are strict, unlike the weekday query.
    /// </summary>
    public TimeWindow? GetQuotaHours(Member m) => _db.QueryFirst(
        "SELECT tblCuotas.HoraEntrada, tblCuotas.HoraSalida FROM (tblMovimientos INNER JOIN tblDetalleMovimientos ON tblMovimientos.IdMovimiento = tblDetalleMovimientos.IdMovimiento) INNER JOIN tblCuotas ON tblDetalleMovimientos.IdCuota = tblCuotas.IdCuota "
        + "WHERE tblDetalleMovimientos.FechaInicio < Now() AND tblDetalleMovimientos.FechaFin > Now() AND tblMovimientos.Status = 0 AND tblMovimientos.IdSocio = {0} AND tblMovimientos.IdSucursalSocio = {1} AND tblDetalleMovimientos.IdCuota NOT IN (SELECT IdCuota FROM tblCuotasDiasSemana)",
        r => new TimeWindow(r.GetText("HoraEntrada"), r.GetText("HoraSalida")), m.IdSocio, m.IdSucursal);

    public bool HasDisciplines(Member m) => _db.Exists(
        "SELECT IdSocio FROM tblSociosDisciplinas WHERE IdSocio = {0} AND IdSucursalSocio = {1}", m.IdSocio, m.IdSucursal);

    /// <summary>
    /// The placeholder order in the text does not matter; {2} still takes the third argument,
    /// weekday.
    /// </summary>
    public IReadOnlyList<TimeWindow> GetDisciplineSlots(Member m, int weekday) => _db.Query(
        "SELECT A.HoraInicio, A.HoraFin FROM tblSociosDisciplinas A INNER JOIN tblDisciplinas B ON A.IdDisciplina = B.IdDisciplina "
        + "WHERE A.DiaSemana = {2} AND A.IdSocio = {0} AND A.IdSucursalSocio = {1}",
        r => new TimeWindow(r.GetText("HoraInicio"), r.GetText("HoraFin")), m.IdSocio, m.IdSucursal, weekday);

    /// <summary>
    /// Matches only memberships (EsMembresia = 1) of TipoVigencia 1 whose date range contains now.
    /// </summary>
    public bool HasDailyMembership(Member m) => _db.Exists(
        "SELECT A.IdSocio FROM vlDetalleMovimientos A INNER JOIN tblCuotas B ON A.IdCuota = B.IdCuota "
        + "WHERE FechaInicio <= Now() AND FechaFin >= Now() AND EsMembresia = 1 AND A.Status = 0 AND A.IdSocio = {0} AND A.IdSucursalSocio = {1} AND A.TipoVigencia = 1", m.IdSocio, m.IdSucursal);

    /// <summary>
    /// True when the member's tblSociosHuellas row has a FechaAct on today's date; family ids are
    /// not filtered.
    /// </summary>
    public bool EnteredTodayByFingerprint(Member m) => _db.Exists(
        "SELECT IdSocio FROM tblSociosHuellas WHERE DAY(FechaAct) = DAY(Now()) AND MONTH(FechaAct) = MONTH(Now()) AND YEAR(FechaAct) = YEAR(Now()) AND IdSocio = {0} AND IdSucursal = {1}", m.IdSocio, m.IdSucursal);

    /// <summary>
    /// branchId, not the member's own branch, is compared with IdSucursalSocio. No row or a NULL
    /// gives 0.
    /// </summary>
    public int GetDailyAccessLimit(Member m, int branchId) => _db.Scalar<int?>(
        "SELECT CantidadAccesos FROM tblCantidadAccesos WHERE IdSocio = {0} AND IdSucursalSocio = {1}", m.IdSocio, branchId) ?? 0;

    /// <summary>
    /// No IdFamiliar or EsSalida filter, so the holder's and family members' visits, entries and
    /// exits all count toward today's total.
    /// </summary>
    public int VisitsToday(Member m) => _db.Scalar<int>(
        "SELECT COUNT(IdSocio) AS CountIdSocio FROM tblVisitas WHERE DAY(FechaVisita) = DAY(Now()) AND MONTH(FechaVisita) = MONTH(Now()) AND YEAR(FechaVisita) = YEAR(Now()) AND IdSocio = {0} AND IdSucursalSocio = {1}", m.IdSocio, m.IdSucursal);

    /// <summary>
    /// Counts distinct visit days from now minus days up to yesterday; today is excluded. With days
    /// = 7 the bound is DateAdd('d', -7, Now()), so the earliest of those days counts only from the
    /// current time of day.
    /// </summary>
    public int ActiveDaysInLast(Member m, int days) => _db.Scalar<int>(
        "SELECT COUNT(*) AS Dias FROM (SELECT DISTINCT DateValue(FechaVisita) AS Dia FROM tblVisitas "
        + "WHERE IdSocio = {0} AND IdSucursalSocio = {1} AND IdFamiliar = {2} AND FechaVisita >= DateAdd('d', {3}, Now()) AND DateValue(FechaVisita) < DateValue(Now())) AS T",
        m.IdSocio, m.IdSucursal, m.IdFamiliar, -days);

    /// <summary>
    /// NULL days map to DateTime.MinValue and are then dropped.
    /// </summary>
    public IReadOnlyList<DateTime> GetVisitDays(Member m) => _db.Query(
        VisitDaysSql,
        r => r.GetDateOr("Dia", DateTime.MinValue), m.IdSocio, m.IdSucursal, m.IdFamiliar).Where(day => day > DateTime.MinValue).ToArray();

    public DateTime? GetBirthDate(Member m)
    {
        // Employees have no member birth date, so none is looked up.
        if (m.IsEmployee) return null;
        DateTime? fecha;
        if (m.IdFamiliar > 0)
            fecha = _db.Scalar<DateTime?>(
                "SELECT FechaNacimiento FROM tblFamiliares WHERE IdSocio = {0} AND IdSucursal = {1} AND IdFamiliar = {2}", m.IdSocio, m.IdSucursal, m.IdFamiliar);
        else
            fecha = _db.Scalar<DateTime?>(
                "SELECT FechaNacimiento FROM tblSocios WHERE IdSocio = {0} AND IdSucursal = {1}", m.IdSocio, m.IdSucursal);
        // Dates in year 1900 or earlier are treated as unset and reported as null.
        return fecha is { Year: > 1900 } v ? v : null;
    }

    public bool? HasSignedWaiver(Member m)
    {
        if (m.IsEmployee) return null;
        var v = _db.Scalar<int?>("SELECT ResponsivaFirmada FROM tblSocios WHERE IdSocio = {0} AND IdSucursal = {1}", m.IdSocio, m.IdSucursal);
        // A missing row or a NULL flag counts as not signed; employees return null instead.
        return v.GetValueOrDefault() != 0;
    }

    public void InsertVisit(Member m, bool isExit, int readerId)
    {
        // Written through the fingerprint session with that session's current-time function, since
        // it may be SQL Server.
        _fingerprintDb.Execute(
            "INSERT INTO tblVisitas(IdSocio, IdSucursalSocio, FechaVisita, EsSalida, IdFamiliar, IdLector) "
            + "VALUES({0}, {1}, " + SqlNow(_fingerprintDb) + ", {2}, {3}, {4})", m.IdSocio, m.IdSucursal, isExit ? 1 : 0, m.IdFamiliar, readerId);
    }

    /// <summary>
    /// SQL Server spells the current time GETDATE(); any other provider gets Now().
    /// </summary>
    internal static string SqlNow(DbSession db) => db.Kind == DbProviderKind.SqlServer ? "GETDATE()" : "Now()";

    /// <summary>
    /// m.IdSocio is stored as IdUsuario, matching FindUserById and FindByRfid, which alias
    /// IdUsuario to IdSocio for staff.
    /// </summary>
    public void InsertAttendance(Member m, bool isExit, int readerId) => _db.Execute(
        "INSERT INTO tblAsistencias(IdUsuario, FechaAsistencia, Modificado, EsSalida, IdLector) VALUES({0}, Now(), 1, {1}, {2})",
        m.IdSocio, isExit ? 1 : 0, readerId);

    public void InsertRejection(Member m, int branchId, string reason) => _db.Execute(
        "INSERT INTO tblRechazos(IdSucursal, IdSocio, IdSucursalSocio, IdFamiliar, EsEmpleado, FechaRechazo, MotivoRechazo, Modificado) VALUES({0}, {1}, {2}, {3}, {4}, Now(), {5}, 1)",
        branchId, m.IdSocio, m.IdSucursal, m.IdFamiliar, m.IsEmployee ? 1 : 0, reason);

    /// <summary>
    /// Stored with IdSocio -1 and IdUsuario 0, with branchId filling IdSucursalSocio.
    /// </summary>
    public void InsertAlert(int branchId, string text) => _db.Execute(
        "INSERT INTO tblAlertas (Alerta, FechaAlerta, IdSocio, IdSucursalSocio, IdUsuario, Modificado) VALUES ({0}, Now(), -1, {1}, 0, 1)", text, branchId);

    /// <summary>
    /// The phone is trimmed; a missing row stays null.
    /// </summary>
    public string? GetMemberPhone(long idSocio, int idSucursal) => _db.Scalar<string?>(
        "SELECT OtroTelefono FROM tblSocios WHERE IdSocio = {0} AND IdSucursal = {1}", idSocio, idSucursal)?.Trim();

    public string? GetReaderName(int readerId) => _db.Scalar<string?>(
        "SELECT Lector FROM tblLectores WHERE IdLector = {0}", readerId);

    public (string Branch, string GymName)? GetBranch(int branchId)
    {
        var r = _db.QueryFirst("SELECT Sucursal, RazonSocial FROM tblSucursales WHERE IdSucursal = {0}",
            row => new { Branch = row.GetText("Sucursal"), LegalName = row.GetText("RazonSocial") }, branchId);
        // The second tuple element holds RazonSocial.
        return r is null ? null : (r.Branch, r.LegalName);
    }

    /// <summary>The SELECT list for a <c>tblInterfaceZK</c> read, adding the optional
    /// <c>TieneLocker</c>/<c>FechaVencimientoLocker</c> columns only when present.</summary>
    public static string InterfaceZkSelect(bool hasLockerColumns)
        => hasLockerColumns
            ? "SELECT " + InterfaceZkBaseColumns + ", TieneLocker, FechaVencimientoLocker FROM tblInterfaceZK "
            : "SELECT " + InterfaceZkBaseColumns + " FROM tblInterfaceZK ";

    /// <summary>
    /// Always uses the main session's flag, matching the _db queries that use it.
    /// </summary>
    private string InterfaceZkColumns => InterfaceZkSelect(_mainZkHasLockerColumns.Value);

    /// <summary>
    /// With matchRfid the one code is compared against both the card and the member code.
    /// </summary>
    public Member? FindInterfaceZk(string code, bool matchRfid)
        => matchRfid
            ? _db.QueryFirst<Member>(InterfaceZkColumns + "WHERE (TarjetaRFID = {0} OR CodigoSocio = {0}) AND Status = 0", r => MemberMapper.FromRecord(r, "IdSucursal"), code)
            : _db.QueryFirst<Member>(InterfaceZkColumns + "WHERE CodigoSocio = {0} AND Status = 0", r => MemberMapper.FromRecord(r, "IdSucursal"), code);

    /// <summary>
    /// Gives a staff user the Member shape: code 'USU' joined with the id (&amp; is Jet
    /// concatenation), EsEmpleado 1, branch 0, and expiry equal to the database's current time.
    /// </summary>
    public Member? FindUserById(long userId) => _db.QueryFirst(
        "SELECT IdUsuario AS IdSocio, Usuario AS Socio, 'USU' & IdUsuario AS CodigoSocio, 0 AS IdFamiliar, 1 AS EsEmpleado, Now() AS FechaVencimiento, 0 AS IdSucursal, 0 AS SinHuella FROM tblUsuarios WHERE IdUsuario = {0} AND Status = 0",
        r => MemberMapper.FromRecord(r, "IdSucursal"), userId);

    /// <summary>
    /// Searches members, family members with an active holder, and staff users. With no ORDER BY, a
    /// card found in more than one branch of the UNION yields whichever row QueryFirst receives
    /// first.
    /// </summary>
    public Member? FindByRfid(string rfid) => _db.QueryFirst(
        "SELECT Nombres AS Socio, CodigoBarras AS CodigoSocio, IdSocio, IdSucursal, 0 AS IdFamiliar, 0 AS EsEmpleado, FechaVencimiento, SinHuella FROM tblSocios WHERE TarjetaRFID = {0} AND Status = 0 UNION "
        + "SELECT Familiar AS Socio, CodigoFamiliar AS CodigoSocio, A.IdSocio, A.IdSucursal, IdFamiliar, 0 AS EsEmpleado, FechaVencimiento, A.SinHuella FROM tblFamiliares A INNER JOIN tblSocios B ON A.IdSocio = B.IdSocio AND A.IdSucursal = B.IdSucursal WHERE A.TarjetaRFID = {0} AND A.Status = 0 AND B.Status = 0 UNION "
        + "SELECT Usuario AS Socio, 'USU' & IdUsuario AS CodigoSocio, IdUsuario AS IdSocio, 0 AS IdSucursal, 0 AS IdFamiliar, 1 AS EsEmpleado, Now() AS FechaVencimiento, 0 AS SinHuella FROM tblUsuarios WHERE TarjetaRFID = {0} AND Status = 0",
        r => MemberMapper.FromRecord(r, "IdSucursal"), rfid);

    /// <summary>
    /// Main members only; IdFamiliar is always 0 here.
    /// </summary>
    public Member? FindSocioById(long idSocio, int branchId) => _db.QueryFirst(
        "SELECT Nombres AS Socio, CodigoBarras AS CodigoSocio, IdSocio, IdSucursal, 0 AS IdFamiliar, 0 AS EsEmpleado, FechaVencimiento, SinHuella FROM tblSocios WHERE IdSocio = {0} AND IdSucursal = {1} AND Status = 0",
        r => MemberMapper.FromRecord(r, "IdSucursal"), idSocio, branchId);

    public Member? FindSocioByBarcode(string barcode) => _db.QueryFirst(
        "SELECT Nombres AS Socio, CodigoBarras AS CodigoSocio, IdSocio, IdSucursal, 0 AS IdFamiliar, 0 AS EsEmpleado, FechaVencimiento, SinHuella FROM tblSocios WHERE CodigoBarras = {0} AND Status = 0 UNION "
        + "SELECT Familiar AS Socio, CodigoFamiliar AS CodigoSocio, A.IdSocio, A.IdSucursal, IdFamiliar, 0 AS EsEmpleado, FechaVencimiento, A.SinHuella FROM tblFamiliares A INNER JOIN tblSocios B ON A.IdSocio = B.IdSocio AND A.IdSucursal = B.IdSucursal WHERE CodigoFamiliar = {0} AND A.Status = 0 AND B.Status = 0",
        r => MemberMapper.FromRecord(r, "IdSucursal"), barcode);

    /// <summary>
    /// A leading % makes the stored card number only need to end with suffix, e.g. "1234" becomes
    /// "%1234".
    /// </summary>
    public Member? FindInterfaceZkByRfidSuffix(string suffix)
        => _db.QueryFirst<Member>(InterfaceZkColumns + "WHERE TarjetaRFID LIKE {0} AND Status = 0", r => MemberMapper.FromRecord(r, "IdSucursal"), "%" + suffix);

    /// <summary>
    /// Returns pending reader events joined to tblInterfaceZK on member, branch and employee flag,
    /// ordered by id, where the locker columns depend on the fingerprint session's own check.
    /// EsEmpleado values above 1 fold to 1: SQL Server folds both sides and keeps only the last
    /// hour, while the other provider folds only B's value and applies no time window.
    /// </summary>
    public IReadOnlyList<ZkAccess> PollZkAccesses()
    {
        var zkColumns = "SELECT A.IdAccesoZK, A.FechaAct, A.IdSocio, A.IdSucursalSocio, A.EsEmpleado, B.CodigoSocio, B.Socio, B.IdFamiliar, B.FechaVencimiento"
            + (_fingerprintZkHasLockerColumns.Value ? ", B.TieneLocker, B.FechaVencimientoLocker " : " ");
        var sql = _fingerprintDb.Kind == DbProviderKind.SqlServer
            ? zkColumns
                + "FROM tblAccesosZK A INNER JOIN tblInterfaceZK B ON A.IdSocio = B.IdSocio AND A.IdSucursalSocio = B.IdSucursalSocio "
                + "AND CASE WHEN A.EsEmpleado > 1 THEN 1 ELSE A.EsEmpleado END = CASE WHEN B.EsEmpleado > 1 THEN 1 ELSE B.EsEmpleado END "
                + "WHERE A.FechaAct > DATEADD(hour, -1, GETDATE()) ORDER BY IdAccesoZK"
            : zkColumns
                + "FROM tblAccesosZK A INNER JOIN tblInterfaceZK B ON A.IdSocio = B.IdSocio AND A.IdSucursalSocio = B.IdSucursalSocio "
                + "AND iif(B.EsEmpleado > 1, 1, B.EsEmpleado) = A.EsEmpleado ORDER BY IdAccesoZK";
        return _fingerprintDb.Query(sql, r => new ZkAccess(
            IdAccesoZK: r.GetLong("IdAccesoZK"),
            Member: MemberMapper.FromRecord(r, "IdSucursalSocio"),
            CapturedAt: r.GetDateOr("FechaAct", DateTime.Now)), []);
    }

    /// <summary>
    /// Removes one event by id, through the fingerprint session.
    /// </summary>
    public void DeleteZkAccess(long idAccesoZk) => _fingerprintDb.Execute(
        "DELETE FROM tblAccesosZK WHERE IdAccesoZK = {0}", idAccesoZk);

    /// <summary>
    /// DATEDIFF counts day boundaries, so with today the 10th a row from the 9th (1) stays and a
    /// row from the 8th (2) is deleted.
    /// </summary>
    public void PurgeOldZkAccesses()
    {
        var sql = _fingerprintDb.Kind == DbProviderKind.SqlServer
            ? "DELETE FROM tblAccesosZK WHERE DATEDIFF(day, FechaAct, GETDATE()) > 1"
            : "DELETE FROM tblAccesosZK WHERE DATEDIFF('d', FechaAct, Now()) > 1";
        _fingerprintDb.Execute(sql);
    }
}
