/*
 * Decides whether a matched member is admitted by running ordered checks, each of which returns a
 * grant, a deny, or null to pass control on. Validate applies the reader quota first, then either
 * the fast or the full rule chain, then the per-member daily limit. Only when all of these pass
 * does it grant with the expiration date. The full chain can grant early for employees, for the
 * exit station or for a session plan, and any early result skips every later check. All dates come
 * from the injected clock, and BlockToday moves every expiration one day earlier.
 */
using BridaRia.Core.Config;
using BridaRia.Core.Data;
using BridaRia.Core.Domain;
using BridaRia.Core.Services;

namespace BridaRia.Core.Rules;

/// <summary>
/// Answers one question: given a member matched by a device, should the relay fire, and what
/// should the screen show?
///
/// Each rule lives in its own small method that returns a decision or null, and the caller stops
/// at the first that returns a decision.
/// </summary>
public sealed class AccessValidator
{
    /// <summary>
    /// Supplies the month names in FormatDate and the attendance time shown to employees.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Spanish = System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    private readonly IAccessRepository _repo;
    private readonly AccessSettings _settings;
    private readonly IClock _clock;

    public AccessValidator(IAccessRepository repo, AccessSettings settings, IClock clock)
    {
        _repo = repo;
        _settings = settings;
        _clock = clock;
    }

    public AccessDecision Validate(Member member)
    {
        // A ReaderId of 0 or less turns off the reader restriction, and employees are never held
        // to reader quotas.
        if (_settings.ReaderId > 0 && !member.IsEmployee && !_repo.HasReaderQuota(member, _settings.ReaderId))
        {
            return Deny($"SOCIO NO TIENE ACCESO EN ESTE LECTOR {_settings.ReaderId}");
        }

        // Whatever the chain returns is final, so a grant from it also bypasses the daily access
        // limit below.
        var core = _settings.FastValidation ? ValidateFast(member) : ValidateFull(member);
        if (core is not null)
        {
            return core;
        }

        // DailyAccesses only switches this check on; the actual limit comes from the repository
        // for each member.
        if (_settings.DailyAccesses > 0)
        {
            var limited = CheckDailyAccessLimit(member);
            if (limited is not null)
            {
                return limited;
            }
        }

        // An expired date can reach this point only through the full chain, when CheckExpired
        // accepted an extension, and that case is marked as grace period.
        var basis = EffectiveExpiration(member.ExpirationDate) < Today
            ? AccessBasis.GracePeriod
            : AccessBasis.ActiveMembership;
        // The message shows the stored ExpirationDate, not the effective one, so with BlockToday
        // the date shown is one day after the last valid day.
        return AccessDecision.Grant("VIGENTE HASTA " + FormatDate(member.ExpirationDate), _settings.ClearMilliseconds, basis);
    }

    /// <summary>
    /// Order matters here: employees leave at CheckEmployee, the exit station grants before debt or
    /// expiry is tested, and a session plan grants before expiry is checked. Dry run skips both
    /// session lookups, so a member who has only sessions falls through to the expiry check.
    /// </summary>
    private AccessDecision? ValidateFull(Member m)
    {
        // Employees use attendance records and their own minute setting to detect a duplicate
        // entry.
        if (m.IsEmployee && _settings.RepeatAccessMinutesEmployee > 0
            && IsRepeated(_repo.SecondsSinceLastAttendance(m.IdSocio), _settings.RepeatAccessMinutesEmployee))
        {
            return Deny("REGISTRO DUPLICADO");
        }

        if (m.IsEmployee)
        {
            return CheckEmployee(m);
        }

        // With RepeatAccessMinutes 5, a last visit 120 seconds ago is 2 minutes and is denied; no
        // earlier visit at all passes.
        if (_settings.RepeatAccessMinutes > 0
            && IsRepeated(_repo.SecondsSinceLastVisit(m), _settings.RepeatAccessMinutes))
        {
            return Deny("REGISTRO DUPLICADO");
        }

        if (_settings.IsExit)
        {
            return Grant("LO ESPERAMOS MAÑANA");
        }

        if (!_settings.DryRun)
        {
            // A non-null count grants with that count in the message; web sessions are tried only
            // when the branch session lookup returns null.
            if (_repo.TakeSession(m, _settings.BranchId) is { } sessions)
            {
                return Grant($"RESTAN {sessions} SESIONES");
            }
            if (_repo.TakeWebSession(m, _settings.BranchId) is { } webSessions)
            {
                return Grant($"RESTAN {webSessions} SESIONES WEB");
            }
        }

        var expired = CheckExpired(m);
        if (expired is not null)
        {
            return expired;
        }

        if (!_settings.SkipDebtValidation && _repo.SumDebt(m) > 0)
        {
            return Deny("SOCIO CON ADEUDOS");
        }

        if (_settings.ValidateClassSchedules)
        {
            var booked = CheckClassSchedule(m);
            if (booked is not null)
            {
                return booked;
            }
        }

        // The general quota window is checked whenever the weekday check returns null, including
        // when the weekday window admits, so both windows must admit.
        if (_settings.SkipRestrictedSchedule == false)
        {
            var window = CheckTimeWindow(_repo.GetWeekdayQuotaHours(m, WeekdayCodes.MySql(_clock.Now)))
                         ?? CheckTimeWindow(_repo.GetQuotaHours(m));
            if (window is not null)
            {
                return window;
            }
        }

        // A daily membership allows one entry per day, counted through fingerprint entries.
        if (_repo.HasDailyMembership(m) && _repo.EnteredTodayByFingerprint(m))
        {
            return Deny("SOCIO YA ENTRO EL DIA DE HOY");
        }

        // The last check; null lets Validate go on to the daily limit.
        return CheckLockerExpired(m);
    }

    private AccessDecision? ValidateFast(Member m)
    {
        // The fast path checks only the membership and the locker dates.
        if (EffectiveExpiration(m.ExpirationDate) < Today)
        {
            return Deny("SOCIO VENCIO " + FormatDate(m.ExpirationDate), AccessBasis.ExpiredMembership);
        }

        return CheckLockerExpired(m);
    }

    private AccessDecision CheckEmployee(Member m)
    {
        // A limit of 0 means unlimited; with a limit of 2 and 2 attendances already today, the
        // next entry is denied.
        if (_settings.EmployeeDailyAccesses > 0 && _repo.AttendancesToday(m.IdSocio) >= _settings.EmployeeDailyAccesses)
        {
            return Deny("EMPLEADO SUPERO SU CANTIDAD DE ACCESOS");
        }

        return Grant("ASISTENCIA REGISTRADA " + _clock.Now.ToString("HH:mm", Spanish));
    }

    private AccessDecision? CheckExpired(Member m)
    {
        var expiration = EffectiveExpiration(m.ExpirationDate);
        if (expiration >= Today)
        {
            return null;
        }

        var extension = _repo.GetExpiredMembershipExtension(m);
        // Example: an effective expiration 10 days ago with an extension of 0 months and 15 days
        // still passes, since 15 days later is after today.
        if (extension is not null && expiration.AddMonths(extension.Months).AddDays(extension.Days) >= Today)
        {
            return null;
        }

        // Members who have session plans get the no-sessions message instead of the expiry
        // message.
        return _repo.HasSessionPlans(m)
            ? Deny("SOCIO NO TIENE SESIONES ACTIVAS", AccessBasis.NoSessions)
            : Deny("SOCIO VENCIO " + FormatDate(m.ExpirationDate), AccessBasis.ExpiredMembership);
    }

    private AccessDecision? CheckClassSchedule(Member m)
    {
        if (!_repo.HasDisciplines(m))
        {
            return null;
        }

        // Looks 20 minutes ahead, so at 17:45 a slot from 18:00 to 19:00 admits because 18:05 lies
        // strictly inside it.
        var now = _clock.Now.AddMinutes(20).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // Uses the Discipline weekday code, in which Sunday is 7.
        var slots = _repo.GetDisciplineSlots(m, WeekdayCodes.Discipline(_clock.Now));

        var covers = slots.Any(slot =>
            string.CompareOrdinal(slot.Start, now) < 0 && string.CompareOrdinal(slot.End, now) > 0);

        return covers ? null : Deny("SOCIO NO TIENE DISCIPLINA EN ESTE HORARIO");
    }

    /// <summary>
    /// Null when there is no window, when the window is 00:00 to 00:00, or when the window admits
    /// the member now.
    /// </summary>
    private AccessDecision? CheckTimeWindow(TimeWindow? window)
    {
        if (window is null)
        {
            return null;
        }

        // NormalizeHour strips colons and left-pads, so 9:00 becomes 0900 and an empty value
        // becomes 0000.
        var start = NormalizeHour(window.Start);
        var end = NormalizeHour(window.End);
        if (start == "0000" && end == "0000")
        {
            return null;
        }

        var now = _clock.Now.ToString("HHmm", System.Globalization.CultureInfo.InvariantCulture);
        // Both ends are inclusive: with a window of 0600 to 2200, 2200 admits and 2201 denies.
        if (string.CompareOrdinal(now, start) < 0 || string.CompareOrdinal(now, end) > 0)
        {
            return Deny($"SOCIO PUEDE ENTRAR DE {start[..2]}:{start[2..]} A {end[..2]}:{end[2..]}");
        }

        return null;
    }

    private AccessDecision? CheckLockerExpired(Member m)
    {
        if (!m.HasLocker)
        {
            return null;
        }

        return EffectiveExpiration(m.LockerExpirationDate) < Today
            ? Deny("SOCIO VENCIO LOCKER " + FormatDate(m.LockerExpirationDate))
            : null;
    }

    private AccessDecision? CheckDailyAccessLimit(Member m)
    {
        var limit = _repo.GetDailyAccessLimit(m, _settings.BranchId);
        if (limit == 0)
        {
            return null;
        }

        // With a limit of 3 and 3 visits already today, the member is denied.
        return limit <= _repo.VisitsToday(m) ? Deny("SOCIO YA SUPERO EL LIMITE DE ACCESOS DEL DIA") : null;
    }

    private DateTime Today => _clock.Now.Date;

    /// <summary>
    /// The last valid day of a date: the day before it when today is blocked, the date itself
    /// otherwise.
    /// </summary>
    private DateTime EffectiveExpiration(DateTime expiration) =>
        (_settings.BlockToday ? expiration.AddDays(-1) : expiration).Date;

    /// <summary>
    /// Null means there is no earlier record; an elapsed time of zero or less never counts as
    /// repeated.
    /// </summary>
    private static bool IsRepeated(double? seconds, int minutesLimit)
    {
        if (seconds is not { } value)
        {
            return false;
        }

        var minutes = value / 60.0;
        return minutes > 0 && minutes < minutesLimit;
    }

    private static string NormalizeHour(string value)
    {
        var hour = value.Replace(":", "").Trim();
        return hour.Length == 0 ? "0000" : hour.PadLeft(4, '0');
    }

    /// <summary>
    /// Removes any periods the culture puts in month abbreviations, then upper-cases the whole
    /// string.
    /// </summary>
    public static string FormatDate(DateTime date) =>
        date.ToString("dd-MMM-yyyy", Spanish).Replace(".", "").ToUpperInvariant();

    /// <summary>
    /// Denials use the rejection display time, and Grant uses the short display time, while the
    /// final grant in Validate uses ClearMilliseconds.
    /// </summary>
    private static AccessDecision Deny(string message, AccessBasis basis = AccessBasis.Other) =>
        AccessDecision.Deny(message, AccessSettings.RejectionDisplayMilliseconds, basis);

    private static AccessDecision Grant(string message) => AccessDecision.Grant(message, AccessSettings.ShortDisplayMilliseconds, AccessBasis.Other);
}
