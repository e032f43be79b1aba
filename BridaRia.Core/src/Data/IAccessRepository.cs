namespace BridaRia.Core.Data;

using BridaRia.Core.Domain;

/// <summary>
/// Data access behind the entrance: members, visits, schedules and the ZK access queue.
/// </summary>
public interface IAccessRepository
{
    bool HasReaderQuota(Member member, int readerId);

    /// <summary>Seconds since the member's most recent visit, or null when there has been none.</summary>
    double? SecondsSinceLastVisit(Member member);

    /// <summary>Seconds since the employee's most recent attendance mark, or null when there has been none.</summary>
    double? SecondsSinceLastAttendance(long userId);

    /// <summary>Attendance marks the employee has registered today.</summary>
    int AttendancesToday(long userId);

    /// <summary>Total overdue amount across every debt this member has.</summary>
    decimal SumDebt(Member member);

    /// <summary>
    /// Takes the next session from the member's session purchases.
    /// Returns the id of the session plan the session came from.
    /// </summary>
    int? TakeSession(Member member, int branchId);

    /// <summary>Same, but from the sessions bought online.</summary>
    int? TakeWebSession(Member member, int branchId);

    /// <summary>True when the member has any session purchase or online session left.</summary>
    bool HasSessionPlans(Member member);

    MembershipExtension GetExpiredMembershipExtension(Member member);

    /// <summary>Start–end hours of one weekday in the member's timetable.</summary>
    TimeWindow GetWeekdayQuotaHours(Member member, int mysqlWeekday);

    /// <summary>Start–end hours of the member's membership.</summary>
    TimeWindow GetQuotaHours(Member member);

    /// <summary>True when the member holds the class-schedule membership.</summary>
    bool HasDisciplines(Member member);

    /// <summary>Time slots the member holds across all their disciplines on one weekday.</summary>
    IReadOnlyList<TimeWindow> GetDisciplineSlots(Member member, int weekday);

    bool HasDailyMembership(Member member);

    bool EnteredTodayByFingerprint(Member member);
    int GetDailyAccessLimit(Member member, int branchId);
    int VisitsToday(Member member);
    /// <summary>Distinct days the member has visited in the last <paramref name="days"/> days, today included.</summary>
    int ActiveDaysInLast(Member member, int days);
    /// <summary>Every distinct day with a recorded visit.</summary>
    IReadOnlyList<DateTime> GetVisitDays(Member member);

    /// <summary>Birth date, or null when it is missing.</summary>
    DateTime? GetBirthDate(Member member);

    /// <summary>Whether the member has the signed-waiver flag; null when it is unknown.</summary>
    bool? HasSignedWaiver(Member member);

    void InsertVisit(Member member, bool isExit, int readerId);
    void InsertAttendance(Member member, bool isExit, int readerId);
    void InsertRejection(Member member, int branchId, string reason);
    /// <summary>Records an operational alert.</summary>
    void InsertAlert(int branchId, string text);

    /// <summary>Member's mobile number for WhatsApp, or null when they have none.</summary>
    string? GetMemberPhone(long idSocio, int idSucursal);
    string? GetReaderName(int readerId);
    (string Branch, string GymName)? GetBranch(int branchId);

    Member? FindInterfaceZk(string code, bool matchRfid);
    /// <summary>Looks up a member or employee by their row id, as reported by the reader.</summary>
    Member? FindUserById(long userId);

    /// <summary>Looks up a member by their RFID tag.</summary>
    Member? FindByRfid(string rfid);

    /// <summary>Looks up a member from a member card (idSocio, with or without the branch prefix).</summary>
    Member? FindSocioById(long idSocio, int branchId);

    /// <summary>Looks up a member by a printed barcode.</summary>
    Member? FindSocioByBarcode(string barcode);

    /// <summary>Looks up a member by the last digits of their RFID tag.</summary>
    Member? FindInterfaceZkByRfidSuffix(string suffix);

    IReadOnlyList<ZkAccess> PollZkAccesses();
    void DeleteZkAccess(long idAccesoZk);

    /// <summary>Deletes stale ZK access rows.</summary>
    void PurgeOldZkAccesses();
}

/// <summary>
/// Fingerprint templates for the access station.
/// </summary>
public interface IFingerprintRepository
{
    void EnsureSchema();

    /// <summary>Copies members' fingerprints into templates that don't already have one.</summary>
    void SyncFromMembers();

    /// <summary>Templates visited within the last <paramref name="days"/> days, ordered by date or hour of last visit.</summary>
    IReadOnlyList<FingerprintTemplateRecord> LoadTemplates(int days, bool orderByHour);

    void TouchTemplate(Member member);

    /// <summary>Stores a member's new template.</summary>
    void SaveTemplate(Member member, byte[] template);

    /// <summary>Members whose name contains <paramref name="text"/>, for finger registration.</summary>
    IReadOnlyList<Member> SearchMembers(string text, bool employees);
}
