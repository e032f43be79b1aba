/*
 * Checks AccessValidator's decision order one branch at a time. Each case builds an
 * AccessSettings, a RuleRepository whose properties fix every repository answer, and a member,
 * then reads the decision's message, basis or grant flag. Every validator runs on a FixedClock set
 * to WebStation.Now, so the day and the time are the same in every case and the expiry texts in
 * the assertions stay fixed. The expired and locker members are with-expression copies of the
 * active one, so they differ from it only in the dates the test changes.
 */
using BridaRia.Core.Config;
using BridaRia.Core.Data;
using BridaRia.Core.Domain;
using BridaRia.Core.Rules;

namespace BridaRia.Core.Tests;

/// <summary>AccessValidator's branches in their order, over a repository the test sets.</summary>
public class AccessValidatorTests
{
    /// <summary>
    /// Taken from the shared fixed time and not the machine clock, so the members' dates line up
    /// with the validator's FixedClock.
    /// </summary>
    private static readonly DateTime Today = WebStation.Now.Date;
    /// <summary>
    /// Expires thirty days after the fixed day, so it passes every date check and is admitted when
    /// nothing else refuses.
    /// </summary>
    private static readonly Member Active = new(1, 1, 0, false, "Ana Ruiz", "S1", Today.AddDays(30));
    /// <summary>
    /// Expired one day before the fixed day; the expected expiry texts print that day.
    /// </summary>
    private static readonly Member Expired = Active with { ExpirationDate = Today.AddDays(-1) };
    /// <summary>
    /// The true fourth argument routes this member through the employee branches below, which use
    /// attendance counts and the employee limits instead of visits. The far-off expiry keeps dates
    /// out of those cases.
    /// </summary>
    private static readonly Member Employee = new(7, 0, 0, true, "Elena Soto", "USU7", new DateTime(2100, 1, 1));

    /// <summary>
    /// Builds a new validator for every call, so nothing carries between assertions; only the
    /// settings, the repository answers and the member change.
    /// </summary>
    private static AccessDecision Validate(AccessSettings settings, RuleRepository repo, Member member) =>
        new AccessValidator(repo, settings, new FixedClock(WebStation.Now)).Validate(member);

    [Fact]
    public void ReaderQuotaAndRepeatedAccess_ComeFirst()
    {
        // ReaderId 3 shows up in the refusal text, and RepeatAccessMinutes 5 makes a 300-second
        // duplicate window.
        var settings = new AccessSettings { ReaderId = 3, RepeatAccessMinutes = 5 };

        // The reader quota is checked first: even the expired member gets the reader refusal and
        // not the expiry text.
        Assert.Equal("SOCIO NO TIENE ACCESO EN ESTE LECTOR 3", Validate(settings, new RuleRepository { ReaderQuota = false }, Expired).Message);
        // 60 seconds since the last visit is inside the 300-second window, so it is a duplicate,
        // still before expiry is looked at.
        Assert.Equal("REGISTRO DUPLICADO", Validate(settings, new RuleRepository { SecondsSinceVisit = 60 }, Expired).Message);
        // 600 seconds is past the window, so the active member passes.
        Assert.True(Validate(settings, new RuleRepository { SecondsSinceVisit = 600 }, Active).IsGranted);
    }

    [Fact]
    public void ExitStationAndSessions_AdmitBeforeTheExpiryIsChecked()
    {
        // An exit station admits even an expired member.
        Assert.Equal("LO ESPERAMOS MAÑANA", Validate(new AccessSettings { IsExit = true }, new RuleRepository(), Expired).Message);
        Assert.Equal("RESTAN 4 SESIONES", Validate(new AccessSettings(), new RuleRepository { Sessions = 4 }, Expired).Message);
        // With Sessions left null, no local session is taken, and the two remaining web sessions
        // admit the member instead.
        Assert.Equal("RESTAN 2 SESIONES WEB", Validate(new AccessSettings(), new RuleRepository { WebSessions = 2 }, Expired).Message);
        // In demo mode no session is taken.
        Assert.Equal("SOCIO VENCIO 14-DIC-2026", Validate(new AccessSettings { DryRun = true }, new RuleRepository { Sessions = 4 }, Expired).Message);
    }

    [Fact]
    public void Expiry_RefusesPastTheExtension_AndBlockTodayEndsTheDayBefore()
    {
        // With this extension the member who expired one day ago gets no grace, so the result is
        // the expiry refusal with the expired basis.
        var refused = Validate(new AccessSettings(), new RuleRepository { Extension = new MembershipExtension(0, 0) }, Expired);
        Assert.Equal(("SOCIO VENCIO 14-DIC-2026", AccessBasis.ExpiredMembership), (refused.Message, refused.Basis));

        // A membership that ends today still counts as active by default. BlockToday moves the
        // last day back, so the same member is refused.
        var endsToday = Active with { ExpirationDate = Today };
        Assert.Equal(AccessBasis.ActiveMembership, Validate(new AccessSettings(), new RuleRepository(), endsToday).Basis);
        Assert.False(Validate(new AccessSettings { BlockToday = true }, new RuleRepository(), endsToday).IsGranted);
    }

    [Fact]
    public void Debt_ClassSchedule_TimeWindows_DailyMembership_AndLocker()
    {
        // Default settings: the debt, schedule, daily-membership and locker checks all apply
        // unless a setting skips them.
        var none = new AccessSettings();
        // Any positive debt refuses; SkipDebtValidation lets the same debt through.
        Assert.Equal("SOCIO CON ADEUDOS", Validate(none, new RuleRepository { Debt = 10 }, Active).Message);
        Assert.True(Validate(new AccessSettings { SkipDebtValidation = true }, new RuleRepository { Debt = 10 }, Active).IsGranted);

        // The class must cover twenty minutes from now (10:50).
        var classes = new AccessSettings { ValidateClassSchedules = true };
        // The 08:00–10:45 slot ends before the required time, so the class check refuses. The
        // 10:00–11:30 slot covers it.
        Assert.Equal("SOCIO NO TIENE DISCIPLINA EN ESTE HORARIO",
            Validate(classes, new RuleRepository { DisciplineSlots = [new TimeWindow("08:00", "10:45")] }, Active).Message);
        Assert.True(Validate(classes, new RuleRepository { DisciplineSlots = [new TimeWindow("10:00", "11:30")] }, Active).IsGranted);

        // When a weekday window is given it wins over the general quota window, and its hours go
        // into the refusal text.
        Assert.Equal("SOCIO PUEDE ENTRAR DE 12:00 A 13:00",
            Validate(none, new RuleRepository { WeekdayHours = new TimeWindow("12:00", "13:00"), QuotaHours = new TimeWindow("06:00", "08:00") }, Active).Message);
        // Hours are printed zero-padded even when the window was written as 6:00.
        Assert.Equal("SOCIO PUEDE ENTRAR DE 06:00 A 08:00", Validate(none, new RuleRepository { QuotaHours = new TimeWindow("6:00", "8:00") }, Active).Message);
        // A 00:00–00:00 window counts as no restriction.
        Assert.True(Validate(none, new RuleRepository { QuotaHours = new TimeWindow("00:00", "00:00") }, Active).IsGranted);
        Assert.True(Validate(new AccessSettings { SkipRestrictedSchedule = true }, new RuleRepository { QuotaHours = new TimeWindow("06:00", "08:00") }, Active).IsGranted);

        // With a daily membership, one earlier visit today is enough to refuse.
        Assert.Equal("SOCIO YA ENTRO EL DIA DE HOY", Validate(none, new RuleRepository { DailyMembership = true, Visits = 1 }, Active).Message);
        // A locker that expired the day before refuses an otherwise active member, and the
        // locker's date goes into the text.
        var locker = Active with { HasLocker = true, LockerExpirationDate = Today.AddDays(-1) };
        Assert.Equal("SOCIO VENCIO LOCKER 14-DIC-2026", Validate(none, new RuleRepository(), locker).Message);
    }

    [Fact]
    public void DailyLimit_AndFastValidation()
    {
        // Setting DailyAccesses turns on the check against the per-member limit the repository
        // returns.
        var limited = new AccessSettings { DailyAccesses = 1 };
        // Two visits reach a limit of two, so this pass is refused; one visit is under the limit.
        Assert.Equal("SOCIO YA SUPERO EL LIMITE DE ACCESOS DEL DIA", Validate(limited, new RuleRepository { DailyLimit = 2, Visits = 2 }, Active).Message);
        Assert.True(Validate(limited, new RuleRepository { DailyLimit = 2, Visits = 1 }, Active).IsGranted);
        // A limit of zero means no limit, whatever the visit count.
        Assert.True(Validate(limited, new RuleRepository { DailyLimit = 0, Visits = 9 }, Active).IsGranted);

        // The fast path checks the dates only.
        var fast = new AccessSettings { FastValidation = true };
        // Debt is not looked at on the fast path.
        Assert.True(Validate(fast, new RuleRepository { Debt = 10 }, Active).IsGranted);
        // Remaining sessions don't admit an expired member on the fast path, because only the
        // dates decide there.
        Assert.Equal(AccessBasis.ExpiredMembership, Validate(fast, new RuleRepository { Sessions = 3 }, Expired).Basis);
    }

    [Fact]
    public void Employees_HaveTheirOwnRepeatAndDailyLimits_AndSkipTheReaderQuota()
    {
        // The employee settings are separate from the member ones: a 5-minute repeat window and
        // two accesses a day.
        var settings = new AccessSettings { ReaderId = 3, RepeatAccessMinutesEmployee = 5, EmployeeDailyAccesses = 2 };

        // Employees are measured by attendance: 60 seconds since the last attendance is a
        // duplicate.
        Assert.Equal("REGISTRO DUPLICADO", Validate(settings, new RuleRepository { SecondsSinceAttendance = 60 }, Employee).Message);
        // Two attendances reach the limit of two.
        Assert.Equal("EMPLEADO SUPERO SU CANTIDAD DE ACCESOS", Validate(settings, new RuleRepository { Attendances = 2 }, Employee).Message);
        // The reader quota is denied here, yet the employee is still registered, so employees
        // never reach the reader check. The time shown comes from the fixed clock.
        Assert.Equal("ASISTENCIA REGISTRADA 10:30", Validate(settings, new RuleRepository { ReaderQuota = false, Attendances = 1 }, Employee).Message);
    }
}
