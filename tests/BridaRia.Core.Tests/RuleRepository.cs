/*
 * Implements IAccessRepository with settable properties. Each query the validator makes returns
 * the matching property as it is, and the queries these rules never rely on return empty, null or
 * zero. Inserts are discarded, so a test sees only the decision and never any stored state. The
 * defaults describe an unrestricted member: reader quota granted, no debt, no visits, no limits.
 */
using BridaRia.Core.Data;
using BridaRia.Core.Domain;

namespace BridaRia.Core.Tests;

/// <summary>
/// A test's own IAccessRepository, for the answers LocalAccessRepository never gives (reader
/// quota, debt, extension, class schedule, daily membership, daily limit).
/// </summary>
public sealed class RuleRepository : IAccessRepository
{
    public bool ReaderQuota { get; set; } = true;
    /// <summary>
    /// Null means there is no earlier visit to measure from.
    /// </summary>
    public double? SecondsSinceVisit { get; set; }
    public double? SecondsSinceAttendance { get; set; }
    public int Attendances { get; set; }
    public decimal Debt { get; set; }
    /// <summary>
    /// Returned as it is, so a remaining-sessions message shows exactly this number.
    /// </summary>
    public int? Sessions { get; set; }
    public int? WebSessions { get; set; }
    public bool SessionPlans { get; set; }
    /// <summary>
    /// The extension and both hour lookups return these properties with the null-forgiving
    /// operator, so an unset property reaches the caller as null.
    /// </summary>
    public MembershipExtension? Extension { get; set; }
    public TimeWindow? WeekdayHours { get; set; }
    public TimeWindow? QuotaHours { get; set; }
    /// <summary>
    /// Any list, even an empty one, makes HasDisciplines true; null means the member has no
    /// classes.
    /// </summary>
    public IReadOnlyList<TimeWindow>? DisciplineSlots { get; set; }
    public bool DailyMembership { get; set; }
    /// <summary>
    /// Zero is what the validator takes as no limit.
    /// </summary>
    public int DailyLimit { get; set; }
    /// <summary>
    /// One count answers both VisitsToday and EnteredTodayByFingerprint, which is true for any
    /// visit.
    /// </summary>
    public int Visits { get; set; }

    public bool HasReaderQuota(Member member, int readerId) => ReaderQuota;
    public double? SecondsSinceLastVisit(Member member) => SecondsSinceVisit;
    public double? SecondsSinceLastAttendance(long userId) => SecondsSinceAttendance;
    public int AttendancesToday(long userId) => Attendances;
    public decimal SumDebt(Member member) => Debt;
    public int? TakeSession(Member member, int branchId) => Sessions;
    public int? TakeWebSession(Member member, int branchId) => WebSessions;
    public bool HasSessionPlans(Member member) => SessionPlans;
    public MembershipExtension GetExpiredMembershipExtension(Member member) => Extension!;
    public TimeWindow GetWeekdayQuotaHours(Member member, int mysqlWeekday) => WeekdayHours!;
    public TimeWindow GetQuotaHours(Member member) => QuotaHours!;
    public bool HasDisciplines(Member member) => DisciplineSlots is not null;
    public IReadOnlyList<TimeWindow> GetDisciplineSlots(Member member, int weekday) => DisciplineSlots ?? [];
    public bool HasDailyMembership(Member member) => DailyMembership;
    public bool EnteredTodayByFingerprint(Member member) => Visits > 0;
    public int GetDailyAccessLimit(Member member, int branchId) => DailyLimit;
    public int VisitsToday(Member member) => Visits;
    /// <summary>
    /// The history and lookup queries return nothing, so no pass finds a member, a visit history or
    /// a branch through this repository.
    /// </summary>
    public int ActiveDaysInLast(Member member, int days) => 0;
    public IReadOnlyList<DateTime> GetVisitDays(Member member) => [];
    public DateTime? GetBirthDate(Member member) => null;
    public bool? HasSignedWaiver(Member member) => null;
    public void InsertVisit(Member member, bool isExit, int readerId) { }
    public void InsertAttendance(Member member, bool isExit, int readerId) { }
    public void InsertRejection(Member member, int branchId, string reason) { }
    public void InsertAlert(int branchId, string text) { }
    public string? GetMemberPhone(long idSocio, int idSucursal) => null;
    public string? GetReaderName(int readerId) => null;
    public (string Branch, string GymName)? GetBranch(int branchId) => null;
    public Member? FindInterfaceZk(string code, bool matchRfid) => null;
    public Member? FindUserById(long userId) => null;
    public Member? FindByRfid(string rfid) => null;
    public Member? FindSocioById(long idSocio, int branchId) => null;
    public Member? FindSocioByBarcode(string barcode) => null;
    public Member? FindInterfaceZkByRfidSuffix(string suffix) => null;
    public IReadOnlyList<ZkAccess> PollZkAccesses() => [];
    public void DeleteZkAccess(long idAccesoZk) { }
    public void PurgeOldZkAccesses() { }
}
