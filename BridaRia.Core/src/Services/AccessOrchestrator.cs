/*
 * Runs one access event: the validator decides, the celebration, engagement, tone and waiver
 * values are derived for the result, the outcome is logged, and outside dry run the side effects
 * follow. A granted access opens the relay, writes an attendance or a visit, and starts each
 * enabled notifier without awaiting it. A denial writes a rejection. Every repository write goes
 * through Safe, and each lookup made for display catches its own exceptions, so a failure is
 * logged and never changes the returned result. Dry run computes and logs everything but writes
 * nothing and leaves the relay alone.
 */
using BridaRia.Core.Config;
using BridaRia.Core.Data;
using BridaRia.Core.Devices;
using BridaRia.Core.Domain;
using BridaRia.Core.Engagement;
using BridaRia.Core.Logging;
using BridaRia.Core.Notifications;
using BridaRia.Core.Rules;

namespace BridaRia.Core.Services;

/// <summary>
/// Receives a matched member, decides the outcome and carries out its side effects: opening the
/// relay and recording a visit, an attendance or a rejection, and sending the enabled notices.
///
/// Designed to be called from a device's event thread, so it never blocks on I/O beyond the
/// relay's own driver.
/// </summary>
public sealed class AccessOrchestrator
{
    /// <summary>
    /// The window passed to ActiveDaysInLast when counting a streak.
    /// </summary>
    public const int StreakWindowDays = 30;

    private readonly IAccessRepository _repo;
    private readonly AccessValidator _validator;
    private readonly IRelayController _relay;
    private readonly IReadOnlyList<IAccessNotifier> _notifiers;
    private readonly AccessSettings _settings;
    private readonly IClock _clock;
    private readonly ILog _log;

    public AccessOrchestrator(IAccessRepository repo, AccessValidator validator, IRelayController relay,
        IReadOnlyList<IAccessNotifier> notifiers, AccessSettings settings, IClock clock, ILog log)
    {
        _repo = repo;
        _validator = validator;
        _relay = relay;
        _notifiers = notifiers;
        _settings = settings;
        _clock = clock;
        _log = log;
    }

    public AccessResult Process(Member member, bool fromZkDevice = false)
    {
        var decision = _validator.Validate(member);

        // Celebration and engagement are looked up only for granted accesses; denials get None for
        // both.
        var watchForCelebrations = decision.IsGranted;
        var celebration = watchForCelebrations ? ComputeCelebration(member) : AccessCelebration.None;
        var engagement = watchForCelebrations ? ComputeEngagement(member) : AccessEngagement.None;

        // ComputeTone never returns Comeback; WithHighlightTone then changes Green to Comeback
        // when the highlight of the assembled result is a comeback.
        var result = WithHighlightTone(new AccessResult(member, decision, ComputeTone(member, decision), _clock.Now)
        {
            Celebration = celebration,
            Engagement = engagement,
            DaysLeft = DaysLeft(member.ExpirationDate, _clock.Now, _settings.BlockToday),
            PendingWaiver = decision.IsGranted && IsWaiverPending(member),
        });
        // Reads the final tone, so it must run after WithHighlightTone has set it.
        result = result with { ExpiresThisMonth = ExpiresThisMonth(result) };

        _log.Info($"{(decision.IsGranted ? "ACCESO" : "RECHAZO")} {member.DisplayName}: {decision.Message}");

        if (celebration.Any)
        {
            // With only one kind of celebration, Trim removes the space left after that part.
            var parts = (celebration.IsBirthday ? "cumpleaños " : "")
                        + (celebration.HasStreak ? $"racha de {celebration.ActiveDaysLast30} días" : "");
            _log.Info("FESTEJO " + member.DisplayName + ": " + parts.Trim());
        }

        if (engagement.IsComeback)
        {
            _log.Info($"REGRESO {member.DisplayName}: llevaba {engagement.DaysAway} días sin venir");
        }
        if (engagement.HasMilestone)
        {
            _log.Info($"LOGRO {member.DisplayName}: {engagement.Milestone} visitas");
        }
        if (result.PendingWaiver)
        {
            _log.Info("RESPONSIVA PENDIENTE " + member.DisplayName);
        }

        // Dry run returns before the relay is touched or anything is written.
        if (_settings.DryRun)
        {
            return result;
        }

        if (decision.IsGranted)
        {
            RegisterGrantedAccess(result, fromZkDevice);
        }
        else
        {
            // A failed insert is only logged, and the result is still returned.
            Safe(() => _repo.InsertRejection(member, _settings.BranchId, decision.Message), "insertar rechazo");
        }

        return result;
    }

    /// <summary>
    /// The description of whatever is wrong with the door. Empty unless a door is expected or the
    /// test pass buttons are enabled.
    /// </summary>
    public string DoorProblem =>
        (_relay.IsDoorExpected || _settings.TestPassButtons) ? _relay.Problem : "";

    /// <summary>
    /// Handlers are attached directly to the relay's event; this object stores none of them.
    /// </summary>
    public event Action? DoorProblemChanged
    {
        add => _relay.ProblemChanged += value;
        remove => _relay.ProblemChanged -= value;
    }

    /// <summary>
    /// Opens the relay by a command, without a visit or an access check. Outside dry run an alert
    /// is recorded first. Answers what <see cref="IRelayController.OpenAsync"/> answers.
    /// </summary>
    public Task<bool> OpenDoorManuallyAsync()
    {
        if (!_settings.DryRun)
        {
            Safe(() => _repo.InsertAlert(_settings.BranchId, "Se abrio acceso por comando"), "insertar alerta");
        }

        // Runs the relay call on a thread-pool thread, so a slow driver does not hold up the
        // caller.
        return Task.Run(_relay.OpenAsync);
    }

    /// <summary>Turns the relay off, the counterpart of <see cref="OpenDoorManuallyAsync"/>.</summary>
    public Task CloseDoorAsync() => Task.Run(_relay.CloseAsync);

    /// <summary>
    /// What to say back for a celebration — empty when there is nothing to mark. Configuration can
    /// switch either kind off without disabling the greeting itself.
    /// </summary>
    public AccessCelebration ComputeCelebration(Member member)
    {
        if (member.IsEmployee)
        {
            return AccessCelebration.None;
        }

        try
        {
            var today = _clock.Now.Date;
            // With birthdays switched off, the repository is not asked for the birth date.
            var birth = _settings.CelebrateBirthdays ? _repo.GetBirthDate(member) : null;
            var isBirthday = birth is { } value && value.Month == today.Month && value.Day == today.Day;

            // One is added to the repository's count for this access; with StreakDays 0 the streak
            // is 0 and no lookup happens.
            var streak = _settings.StreakDays > 0 ? _repo.ActiveDaysInLast(member, StreakWindowDays) + 1 : 0;
            return new AccessCelebration(isBirthday, streak, _settings.StreakDays);
        }
        catch (Exception ex)
        {
            // A lookup failure must never turn away someone already cleared to enter.
            _log.Warn("No se pudo calcular el festejo: " + ex.Message);
            return AccessCelebration.None;
        }
    }

    /// <summary>
    /// What to say back for a returning visitor — none for staff, for the exit station, or when the
    /// welcome-back settings switch it off. Computed from the member's visit days.
    /// </summary>
    public AccessEngagement ComputeEngagement(Member member)
    {
        if (member.IsEmployee || _settings.IsExit || !_settings.UsesEngagement)
        {
            return AccessEngagement.None;
        }

        try
        {
            return EngagementCalculator.Compute(_repo.GetVisitDays(member), _clock.Now, _settings.Engagement);
        }
        catch (Exception ex)
        {
            // A lookup failure must never turn away someone already cleared to enter.
            _log.Warn("No se pudieron leer las visitas del socio para su saludo: " + ex.Message);
            return AccessEngagement.None;
        }
    }

    /// <summary>
    /// Decides which tone the presentation leads with: a green result becomes a comeback when the
    /// highlight is a comeback, and a comeback falls back to green when it is not.
    /// </summary>
    public static AccessResult WithHighlightTone(AccessResult result)
    {
        var comeback = AccessHighlights.For(result) == AccessHighlight.Comeback;

        return result.Tone switch
        {
            AccessTone.Green when comeback => result with { Tone = AccessTone.Comeback },
            AccessTone.Comeback when !comeback => result with { Tone = AccessTone.Green },
            _ => result,
        };
    }

    private bool ExpiresThisMonth(AccessResult result)
    {
        if (!_settings.SoftExpiryNotice || result.Member.IsEmployee
            || result.Decision.Basis != AccessBasis.ActiveMembership
            || result.Tone is not (AccessTone.Green or AccessTone.Comeback))
        {
            return false;
        }

        var today = _clock.Now.Date;
        var lastDay = LastDay(result.Member.ExpirationDate, _settings.BlockToday);
        // Compares against the last valid day, so with BlockToday an expiration on the first day
        // of next month counts as expiring this month.
        return lastDay.Year == today.Year && lastDay.Month == today.Month;
    }

    /// <summary>
    /// Pending only when the member is known not to have signed. A failed lookup is treated as not
    /// pending, so an unreachable server cannot flag someone.
    /// </summary>
    public bool IsWaiverPending(Member member)
    {
        if (!_settings.ValidateSignedWaiver || member.IsEmployee)
        {
            return false;
        }

        try
        {
            // Comparing with == false means only an explicit false counts as pending.
            return _repo.HasSignedWaiver(member) == false;
        }
        catch (Exception ex)
        {
            _log.Warn("No se pudo consultar la responsiva: " + ex.Message);
            return false;
        }
    }

    public AccessTone ComputeTone(Member member, AccessDecision decision)
    {
        if (!decision.IsGranted)
        {
            return AccessTone.Denied;
        }

        if (member.IsEmployee)
        {
            return AccessTone.Employee;
        }

        // Red is tested first: with RedDaysBefore 3 and WarningDaysBefore 7, 2 days left is
        // urgent, 5 is a warning and 10 is green; a threshold of 0 turns that level off.
        var daysLeft = DaysLeft(member.ExpirationDate, _clock.Now, _settings.BlockToday);

        if (_settings.RedDaysBefore > 0 && daysLeft <= _settings.RedDaysBefore)
        {
            return AccessTone.Urgent;
        }
        if (_settings.WarningDaysBefore > 0 && daysLeft <= _settings.WarningDaysBefore)
        {
            return AccessTone.Warning;
        }
        return AccessTone.Green;
    }

    public static int DaysLeft(DateTime expiration, DateTime now, bool blockToday)
    {
        var lastDay = LastDay(expiration, blockToday);
        // Never negative, so an expired membership gives 0; with BlockToday and an expiration 10
        // days ahead, the result is 9.
        return Math.Max(0, (lastDay - now.Date).Days);
    }

    private static DateTime LastDay(DateTime expiration, bool blockToday) =>
        (blockToday ? expiration.AddDays(-1) : expiration).Date;

    private void RegisterGrantedAccess(AccessResult result, bool fromZkDevice)
    {
        // Events from a ZK device skip the relay, the attendance or visit write, and the
        // notifications.
        if (fromZkDevice)
        {
            return;
        }

        // The relay opening is not awaited, so the writes below do not wait for it.
        _ = _relay.OpenAsync();

        var member = result.Member;

        if (member.IsEmployee)
        {
            // Employees always get an attendance record, because SkipSavingVisits applies only to
            // members.
            Safe(() => _repo.InsertAttendance(member, _settings.IsExit, _settings.ReaderId), "insertar asistencia");
        }
        else if (!_settings.SkipSavingVisits)
        {
            Safe(() => _repo.InsertVisit(member, _settings.IsExit, _settings.ReaderId), "insertar visita");
        }

        foreach (var notifier in _notifiers.Where(n => n.IsEnabled))
        {
            // Each notifier runs unawaited, and NotifyAsync catches and logs its failures.
            _ = NotifyAsync(notifier, result);
        }
    }

    private async Task NotifyAsync(IAccessNotifier notifier, AccessResult result)
    {
        try
        {
            // Each notice is cancelled after 30 seconds through the token handed to the notifier.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await notifier.NotifyAsync(result, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error($"Aviso {notifier.Name} falló", ex);
        }
    }

    private void Safe(Action action, string description)
    {
        // Catches and logs the exception, so the caller carries on after a failed write.
        try { action(); }
        catch (Exception ex) { _log.Error("Error al " + description, ex); }
    }
}

/// <summary>
/// Returns local time rather than UTC, so day boundaries follow the machine's time zone.
/// </summary>
public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();
    public DateTime Now => DateTime.Now;
}
